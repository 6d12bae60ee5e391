// Stand-in for Rewired: Rewired. Plain own code written from the plug-in's calls.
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

namespace Rewired
{
    public class ActionElementMap
    {
        public int actionId { get; set; }
        public Pole axisContribution { get; set; }
        public int elementIdentifierId { get; set; }
        public string elementIdentifierName { get; set; }
        public ControllerElementType elementType { get; set; }
        public int id { get; set; }
        public KeyboardKeyCode keyboardKeyCode { get; set; }
        public ModifierKey modifierKey1 { get; set; }
        public ModifierKey modifierKey2 { get; set; }
        public ModifierKey modifierKey3 { get; set; }
    }
    public enum ControllerElementType
    {
        Button = 1,
    }
    public class ControllerMap
    {
        public IEnumerable<ActionElementMap> AllMaps { get; set; }
        public bool DeleteElementMap(int elementMapId) => throw new System.NotImplementedException();
        public bool DeleteElementMapsWithAction(int actionId) => throw new System.NotImplementedException();
    }
    public enum KeyboardKeyCode
    {
        None = 0,
    }
    public class KeyboardMap : ControllerMap
    {
        public KeyboardMap(KeyboardMap source) { }
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags) => throw new System.NotImplementedException();
    }
    public enum ModifierKey
    {
        Alt = 2,
        Command = 4,
        Control = 1,
        Shift = 3,
    }
    public enum ModifierKeyFlags
    {
        Alt = 2,
        Command = 8,
        Control = 1,
        None = 0,
        Shift = 4,
    }
    public enum Pole
    {
        Positive = 0,
    }
}
namespace Rewired
{
    /// <summary>Stand-in only: the keyboard's key states, pressed by the host.</summary>
    public static class Keyboard
    {
        public static void SetKey(KeyCode key, bool down) => throw new System.NotImplementedException();
        public static bool GetKey(KeyCode key) => throw new System.NotImplementedException();
    }
}
