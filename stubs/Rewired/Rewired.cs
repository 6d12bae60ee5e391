// Stand-in for Rewired: Rewired. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    /// <summary>One binding: an action bound to a keyboard element (a key), with its modifiers.</summary>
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

        internal ActionElementMap Copy()
        {
            return (ActionElementMap)MemberwiseClone();
        }

        /// <summary>Stand-in only: a binding of the action to the key's element, or null when the
        /// keyboard has no such key.</summary>
        internal static ActionElementMap ForKey(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            int element = Keyboard.GetElementIdentifierId(keyCode);
            if (element < 0) return null;
            var mods = new List<ModifierKey>();
            if ((modifierKeyFlags & ModifierKeyFlags.Control) != 0) mods.Add(ModifierKey.Control);
            if ((modifierKeyFlags & ModifierKeyFlags.Alt) != 0) mods.Add(ModifierKey.Alt);
            if ((modifierKeyFlags & ModifierKeyFlags.Shift) != 0) mods.Add(ModifierKey.Shift);
            if ((modifierKeyFlags & ModifierKeyFlags.Command) != 0) mods.Add(ModifierKey.Command);
            return new ActionElementMap
            {
                actionId = actionId,
                axisContribution = axisContribution,
                elementIdentifierId = element,
                elementIdentifierName = Keyboard.GetElementIdentifierName(element),
                elementType = ControllerElementType.Button,
                keyboardKeyCode = (KeyboardKeyCode)(int)keyCode,
                modifierKey1 = mods.Count > 0 ? mods[0] : ModifierKey.None,
                modifierKey2 = mods.Count > 1 ? mods[1] : ModifierKey.None,
                modifierKey3 = mods.Count > 2 ? mods[2] : ModifierKey.None,
            };
        }

        /// <summary>Stand-in only: true while the key of this binding's element and its modifiers are down.</summary>
        public bool active
        {
            get
            {
                if (elementType != ControllerElementType.Button || !Keyboard.GetElement(elementIdentifierId)) return false;
                return Keyboard.GetModifier(modifierKey1) && Keyboard.GetModifier(modifierKey2) && Keyboard.GetModifier(modifierKey3);
            }
        }
    }
    public enum ControllerElementType
    {
        Button = 1,
    }
    public class ControllerMap
    {
        private static int nextElementMapId;
        private readonly List<ActionElementMap> maps = new List<ActionElementMap>();

        public IEnumerable<ActionElementMap> AllMaps => maps.AsReadOnly();

        public bool DeleteElementMap(int elementMapId)
        {
            return maps.RemoveAll(m => m.id == elementMapId) > 0;
        }

        public bool DeleteElementMapsWithAction(int actionId)
        {
            return maps.RemoveAll(m => m.actionId == actionId) > 0;
        }

        protected void Add(ActionElementMap map, bool newId)
        {
            if (newId) map.id = ++nextElementMapId;
            maps.Add(map);
        }
    }
    /// <summary>Values follow UnityEngine.KeyCode, so a key code converts by cast.</summary>
    public enum KeyboardKeyCode
    {
        None = 0,
    }
    public class KeyboardMap : ControllerMap
    {
        public KeyboardMap() { }

        public KeyboardMap(KeyboardMap source)
        {
            if (source == null) return;
            foreach (var m in source.AllMaps) Add(m.Copy(), false);
        }

        /// <summary>Binds the action to the key's element. False when the key has no keyboard element.</summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            var map = ActionElementMap.ForKey(actionId, axisContribution, keyCode, modifierKeyFlags);
            if (map == null) return false;
            Add(map, true);
            return true;
        }

        /// <summary>Stand-in only: true while any binding of the action is active.</summary>
        public bool GetButton(int actionId)
        {
            foreach (var m in AllMaps)
                if (m.actionId == actionId && m.active) return true;
            return false;
        }
    }
    public enum ModifierKey
    {
        None = 0,
        Alt = 2,
        Command = 4,
        Control = 1,
        Shift = 3,
    }
    [Flags]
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
    /// <summary>
    /// Stand-in only: the keyboard's key states, pressed by the host. Every key has a fixed element
    /// identifier id, 1000 plus its KeyCode value (X is 1120, C is 1099, F is 1102).
    /// </summary>
    public static class Keyboard
    {
        private const int ElementBase = 1000;
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) held.Add(key);
            else held.Remove(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        /// <summary>The key's element identifier id, or -1 for a key the keyboard does not have.</summary>
        public static int GetElementIdentifierId(KeyCode key)
        {
            if (key == KeyCode.None || !Enum.IsDefined(typeof(KeyCode), key)) return -1;
            return ElementBase + (int)key;
        }

        /// <summary>The key of an element identifier id, or KeyCode.None.</summary>
        public static KeyCode GetKeyOfElement(int elementIdentifierId)
        {
            var key = (KeyCode)(elementIdentifierId - ElementBase);
            return GetElementIdentifierId(key) == elementIdentifierId ? key : KeyCode.None;
        }

        public static string GetElementIdentifierName(int elementIdentifierId)
        {
            var key = GetKeyOfElement(elementIdentifierId);
            return key == KeyCode.None ? "" : key.ToString();
        }

        /// <summary>True while the key of the element is down.</summary>
        public static bool GetElement(int elementIdentifierId)
        {
            var key = GetKeyOfElement(elementIdentifierId);
            return key != KeyCode.None && GetKey(key);
        }

        /// <summary>True while the modifier is held (None is always satisfied; no key gives Command).</summary>
        public static bool GetModifier(ModifierKey modifier)
        {
            switch (modifier)
            {
                case ModifierKey.None: return true;
                case ModifierKey.Control: return GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl);
                case ModifierKey.Alt: return GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt);
                case ModifierKey.Shift: return GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
                default: return false;
            }
        }
    }
}
