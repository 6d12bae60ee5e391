// Stand-in for the game's RoR2 and EntityStates: UI. Plain own code written from the plug-in's calls.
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

namespace RoR2.UI
{
    public class BuffIcon : MonoBehaviour
    {
        public int buffCount;
        public BuffDef buffDef;
        public TextMeshProUGUI stackCount;
    }
    public class HUD : MonoBehaviour
    {
        public static ReadOnlyCollection<HUD> readOnlyInstanceList { get; set; }
        public GameObject targetBodyObject { get; set; }
    }
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
    }
}
