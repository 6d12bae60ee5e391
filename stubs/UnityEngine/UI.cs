// Stand-in for Unity (UnityEngine): UI. Plain own code written from the plug-in's calls.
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

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; }
        public virtual bool raycastTarget { get; set; }
    }
    public class Image : Graphic
    {
        public float fillAmount { get; set; }
        public bool fillClockwise { get; set; }
        public Image.FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public Sprite sprite { get; set; }
        public Image.Type type { get; set; }
        public enum FillMethod
        {
            Radial360 = 4,
        }
        public enum Type
        {
            Filled = 3,
        }
    }
}
