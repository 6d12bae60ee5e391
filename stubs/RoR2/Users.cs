// Stand-in for the game's RoR2 and EntityStates: Users. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ExtraSkillSlots;
using Rewired;
using RoR2.CameraModes;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RewiredConsts
{
    /// <summary>The game's Rewired action ids, numbered in order by the stand-in.</summary>
    public static class Action
    {
        public const int Jump = 1, PrimarySkill = 2, SecondarySkill = 3, UtilitySkill = 4, SpecialSkill = 5, Sprint = 6;
    }
}
namespace RoR2.CameraModes
{
    public class CameraModeBase
    {
        /// <summary>The mode's data for one rig, or null.</summary>
        public virtual object DebugGetInstanceData(CameraRigController cameraRigController) => null;
    }
    /// <summary>The player's camera: pitch and yaw held by the rig.</summary>
    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public override object DebugGetInstanceData(CameraRigController cameraRigController)
        {
            return cameraRigController ? new InstanceData(cameraRigController) : null;
        }

        public class InstanceData
        {
            private readonly CameraRigController rig;
            public InstanceData(CameraRigController rig) { this.rig = rig; }
            public void SetPitchYawFromLookVector(Vector3 lookVector) { rig.SetPitchYawFromLookVector(lookVector); }
        }
    }
}
namespace RoR2
{
    /// <summary>
    /// The player's camera: pitch and yaw in degrees (positive pitch looks down, yaw 0 looks along
    /// +z); in LateUpdate its scene camera sits behind and above the target body, looking along them.
    /// </summary>
    public class CameraRigController : MonoBehaviour
    {
        private const float PivotHeight = 1.5f, Distance = 8f;
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();

        public float pitch;
        public float yaw;
        public Camera sceneCam;
        public CameraModeBase cameraMode { get; set; } = CameraModePlayerBasic.playerBasic;
        public LocalUser localUserViewer { get; set; }
        public static List<CameraRigController> readOnlyInstancesList => instances;
        public CharacterBody targetBody { get; set; }

        /// <summary>Stand-in only: the unit vector the camera looks along.</summary>
        public Vector3 lookDirection
        {
            get
            {
                float p = pitch * Mathf.Deg2Rad, y = yaw * Mathf.Deg2Rad;
                return new Vector3(Mathf.Sin(y) * Mathf.Cos(p), -Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p));
            }
        }

        /// <summary>Turns the rig to look along the vector (pitch kept within ±89°).</summary>
        public void SetPitchYawFromLookVector(Vector3 lookVector)
        {
            float flat = Mathf.Sqrt(lookVector.x * lookVector.x + lookVector.z * lookVector.z);
            if (flat < 1e-6f && Mathf.Abs(lookVector.y) < 1e-6f) return;
            if (flat >= 1e-6f) yaw = Mathf.Atan2(lookVector.x, lookVector.z) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(-Mathf.Atan2(lookVector.y, flat) * Mathf.Rad2Deg, -89f, 89f);
            PlaceCamera();
        }

        private void Awake()
        {
            if (!sceneCam)
            {
                var cam = new GameObject("Scene Camera");
                cam.transform.SetParent(transform, false);
                sceneCam = cam.AddComponent<Camera>();
            }
        }

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        private void LateUpdate()
        {
            PlaceCamera();
        }

        private void PlaceCamera()
        {
            if (!sceneCam || !targetBody) return;
            Vector3 look = lookDirection;
            Vector3 pivot = targetBody.corePosition + Vector3.up * PivotHeight;
            sceneCam.transform.SetPositionAndRotation(pivot - look * Distance, Quaternion.LookRotation(look));
        }
    }
    public class InputBindingDisplayController
    {
        public static Action onBindingsChanged;
    }
    public class Loadout
    {
        public Loadout.BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        /// <summary>
        /// Per body, the chosen skin, and per body and skill slot (the index of the GenericSkill
        /// among the body prefab's GenericSkill components), the chosen variant. Unset choices are 0.
        /// </summary>
        public class BodyLoadoutManager
        {
            private readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();
            private readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();

            public uint GetSkinIndex(BodyIndex bodyIndex)
            {
                return skins.TryGetValue(bodyIndex, out uint skin) ? skin : 0u;
            }

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex)
            {
                skins[bodyIndex] = skinIndex;
            }

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex)
            {
                return variants.TryGetValue((bodyIndex, skillSlotIndex), out uint variant) ? variant : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex, uint skillVariant)
            {
                variants[(bodyIndex, skillSlotIndex)] = skillVariant;
            }
        }
    }
    /// <summary>A signed-in player. Setting the profile applies its bindings.</summary>
    public class LocalUser
    {
        private UserProfile profile;

        public UserProfile userProfile
        {
            get { return profile; }
            set
            {
                profile = value;
                ApplyUserProfileBindingsToRewiredPlayer();
            }
        }

        /// <summary>Applies the profile's bindings, through the On.RoR2.LocalUser hook chain.</summary>
        public void ApplyUserProfileBindingsToRewiredPlayer()
        {
            global::On.RoR2.LocalUser.Call(this, user => user.ApplyBindings());
        }

        // The player's input reads the profile's keyboard map itself; a profile without one gets
        // the default bindings.
        private void ApplyBindings()
        {
            if (profile == null) return;
            if (profile.keyboardMap == null) profile.keyboardMap = UserProfile.CreateDefaultKeyboardMap();
        }
    }
    /// <summary>
    /// On the player's master: each fixed step, before the states run, pushes the body's buttons from
    /// the bindings of its user's profile, the aim from the camera rig and the move input turned by
    /// the rig's yaw.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        /// <summary>Stand-in only: the move stick, x to the right and y forward of the camera.</summary>
        public Vector2 moveInput;

        private CharacterMaster master;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
        }

        private void FixedUpdate()
        {
            var body = master ? master.GetBody() : null;
            if (!body) return;
            var bank = body.inputBank;
            if (!bank) return;
            LocalUser user = networkUser ? networkUser.localUser : null;
            KeyboardMap map = user != null && user.userProfile != null ? user.userProfile.keyboardMap : null;

            bank.skill1.PushState(Button(map, RewiredConsts.Action.PrimarySkill));
            bank.skill2.PushState(Button(map, RewiredConsts.Action.SecondarySkill));
            bank.skill3.PushState(Button(map, RewiredConsts.Action.UtilitySkill));
            bank.skill4.PushState(Button(map, RewiredConsts.Action.SpecialSkill));
            bank.jump.PushState(Button(map, RewiredConsts.Action.Jump));
            bank.sprint.PushState(Button(map, RewiredConsts.Action.Sprint));

            // ExtraSkillSlots gives every body with extra skills an extra input bank.
            var extra = body.GetComponent<ExtraInputBankTest>();
            if (extra)
            {
                extra.extraSkill1.PushState(Button(map, RewiredAction.FirstExtraSkill.ActionId));
                extra.extraSkill2.PushState(Button(map, RewiredAction.SecondExtraSkill.ActionId));
            }

            CameraRigController rig = null;
            foreach (var r in CameraRigController.readOnlyInstancesList)
            {
                if (!r || r.targetBody != body) continue;
                rig = r;
                if (user != null && r.localUserViewer == user) break;
            }
            float yaw = rig ? rig.yaw * Mathf.Deg2Rad : 0f;
            if (rig) bank.aimDirection = rig.lookDirection;
            var forward = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            var right = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            Vector3 move = right * moveInput.x + forward * moveInput.y;
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
        }

        private static bool Button(KeyboardMap map, int actionId)
        {
            return map != null && map.GetButton(actionId);
        }
    }
    public class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList { get; } = users.AsReadOnly();

        /// <summary>Stand-in only: signs a profile in as a local user (its bindings are applied).</summary>
        public static LocalUser AddUser(UserProfile profile)
        {
            var user = new LocalUser();
            users.Add(user);
            user.userProfile = profile;
            return user;
        }
    }
    /// <summary>
    /// A hurt box reference travels as the hurt box's instance id (0 for none); the reader finds
    /// it among the live bodies' hurt boxes (one process holds everybody).
    /// </summary>
    public static class NetworkExtensions
    {
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader)
        {
            int id = reader.ReadInt32();
            if (id != 0)
                foreach (var body in CharacterBody.readOnlyInstancesList)
                    foreach (var hurtBox in body.GetComponentsInChildren<HurtBox>())
                        if (hurtBox.GetInstanceID() == id) return HurtBoxReference.FromHurtBox(hurtBox);
            return default(HurtBoxReference);
        }

        public static void Write(this NetworkWriter writer, HurtBoxReference hurtBoxReference)
        {
            HurtBox hurtBox = hurtBoxReference.ResolveHurtBox();
            writer.Write(hurtBox ? hurtBox.GetInstanceID() : 0);
        }
    }
    /// <summary>A player in the session (lobby and run).</summary>
    public class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();

        public BodyIndex bodyIndexPreference { get; set; } = (BodyIndex)(-1);
        public bool isLocalPlayer { get; set; }
        public LocalUser localUser;
        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList { get; } = instances.AsReadOnly();

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }
    }
    /// <summary>The lobby: instance is the live controller while the lobby is open.</summary>
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        private void OnEnable() { instance = this; }
        private void OnDisable() { if (ReferenceEquals(instance, this)) instance = null; }
    }
    /// <summary>A camera shake source (visual only): lives for its duration.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool amplitudeTimeDecay;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var emitter = go.AddComponent<ShakeEmitter>();
            emitter.wave = wave;
            emitter.duration = duration;
            emitter.radius = radius;
            emitter.amplitudeTimeDecay = amplitudeTimeDecay;
            Object.Destroy(go, Mathf.Max(0f, duration));
            return emitter;
        }
    }
    /// <summary>A player's profile: key bindings and loadout.</summary>
    public class UserProfile
    {
        public string fileName;
        public KeyboardMap keyboardMap = CreateDefaultKeyboardMap();
        public Loadout loadout = new Loadout();

        public UserProfile() { }
        public UserProfile(string fileName) { this.fileName = fileName; }

        /// <summary>Profiles live only in memory here: there is nothing to save.</summary>
        public void RequestEventualSave()
        {
        }

        /// <summary>
        /// A new profile's keys: Mouse0 primary, Mouse1 secondary, LeftShift utility, R special, Space
        /// jump, LeftControl sprint, and the extra skills' default keys.
        /// </summary>
        public static KeyboardMap CreateDefaultKeyboardMap()
        {
            var map = new KeyboardMap();
            map.CreateElementMap(RewiredConsts.Action.PrimarySkill, Pole.Positive, KeyCode.Mouse0, ModifierKeyFlags.None);
            map.CreateElementMap(RewiredConsts.Action.SecondarySkill, Pole.Positive, KeyCode.Mouse1, ModifierKeyFlags.None);
            map.CreateElementMap(RewiredConsts.Action.UtilitySkill, Pole.Positive, KeyCode.LeftShift, ModifierKeyFlags.None);
            map.CreateElementMap(RewiredConsts.Action.SpecialSkill, Pole.Positive, KeyCode.R, ModifierKeyFlags.None);
            map.CreateElementMap(RewiredConsts.Action.Jump, Pole.Positive, KeyCode.Space, ModifierKeyFlags.None);
            map.CreateElementMap(RewiredConsts.Action.Sprint, Pole.Positive, KeyCode.LeftControl, ModifierKeyFlags.None);
            foreach (var action in new[] { RewiredAction.FirstExtraSkill, RewiredAction.SecondExtraSkill })
            {
                var key = action.DefaultKeyboardMap;
                map.CreateElementMap(action.ActionId, key.axisContribution, (KeyCode)key.keyboardKeyCode, ModifierKeyFlags.None);
            }
            return map;
        }
    }
    public struct Wave
    {
        public float amplitude;
        public float frequency;
    }
}
