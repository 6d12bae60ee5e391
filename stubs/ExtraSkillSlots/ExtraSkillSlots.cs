// Stand-in for ExtraSkillSlots: ExtraSkillSlots. Plain own code written from the plug-in's calls.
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

namespace ExtraSkillSlots
{
    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1;
        public InputBankTest.ButtonState extraSkill2;
    }
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
    }
}
