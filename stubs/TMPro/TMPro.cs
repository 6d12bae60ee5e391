// Stand-in for TMPro: TMPro. Plain own code written from the plug-in's calls.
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
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public void SetText(string sourceText, bool syncTextInputBox = true) => throw new System.NotImplementedException();
    }
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
