// Stand-in for the MMHOOK On.* hooks: On. Plain own code written from the plug-in's calls.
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

namespace On.RoR2
{
    public class LocalUser
    {
        public static event LocalUser.hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer;
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(LocalUser.orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
    }
}
namespace On.RoR2.UI
{
    public class BuffIcon
    {
        public static event BuffIcon.hook_UpdateIcon UpdateIcon;
        public delegate void hook_UpdateIcon(BuffIcon.orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);
        public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);
    }
}
