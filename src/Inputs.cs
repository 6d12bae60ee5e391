using System.Collections.Generic;
using BepInEx.Configuration;
using Rewired;
using RoR2;
using UnityEngine;

namespace MightGuyMod
{
    // Keeps the extra skill 1/2 keys of every RoR2 profile in the config file.
    // Each profile gets its own pair, and the pair is simply the one that
    // profile last chose. Bindings whose element does not match their shown key
    // are rebuilt, and a profile without a choice gets its saved pair back.
    public static class Inputs
    {
        private const string Section = "Extra skill keys (managed automatically)";

        private static void Log(string text)
        {
            Plugin.Log.LogInfo("MIGHTGUY_KEYS " + text);
        }

        public static void Install()
        {
            // Check runs before orig so the repaired or restored map is the one applied to the
            // Rewired player. A failure skips only the check, and orig still runs.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("MIGHTGUY_KEYS check skipped: " + ex); }
                orig(self);
            };
            // This fires after any rebinding and stores the current pair of every local user.
            InputBindingDisplayController.onBindingsChanged += () =>
            {
                try { foreach (var lu in LocalUserManager.readOnlyLocalUsersList) Remember(lu.userProfile); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("MIGHTGUY_KEYS remember skipped: " + ex); }
            };
        }

        /// <summary>
        /// A new array is built on each access. Index 0 is extra skill 1 and index 1 is extra skill
        /// 2.
        /// </summary>
        private static int[] Slots => new int[]
        {
            ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
            ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId
        };

        /// <summary>
        /// This returns a separate list, so callers may delete element maps while looping over it.
        /// </summary>
        private static List<ActionElementMap> Bindings(KeyboardMap map, int action)
        {
            var found = new List<ActionElementMap>();
            foreach (var m in map.AllMaps)
                if (m.actionId == action) found.Add(m);
            return found;
        }

        private static KeyCode Key(ActionElementMap m) { return (KeyCode)m.keyboardKeyCode; }

        // The element a binding of this key would carry. We learn each key's real
        // id by building the binding on a copy of the map and reading it back,
        // once per key.
        private static readonly Dictionary<int, int> expectedId = new Dictionary<int, int>();
        private static int ExpectedId(KeyboardMap map, int action, KeyCode key)
        {
            int id;
            // The cache is keyed by key only, so every action shares one learned id per key.
            if (expectedId.TryGetValue((int)key, out id)) return id;
            // The probe works on a copy, so the profile's real map is never touched here.
            var probe = new KeyboardMap(map);
            // The action is cleared first, so the read-back finds only the binding just created.
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Pole.Positive, key, ModifierKeyFlags.None);
            // This stays -1 when the probe yields no binding. Repair then leaves such bindings
            // alone.
            id = -1;
            foreach (var m in probe.AllMaps) if (m.actionId == action) { id = m.elementIdentifierId; break; }
            expectedId[(int)key] = id;
            return id;
        }

        private static ModifierKeyFlags Modifiers(ActionElementMap m)
        {
            ModifierKeyFlags flags = ModifierKeyFlags.None;
            foreach (var key in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
            {
                // Any other ModifierKey value adds no flag.
                switch (key)
                {
                    case ModifierKey.Control: flags |= ModifierKeyFlags.Control; break;
                    case ModifierKey.Alt: flags |= ModifierKeyFlags.Alt; break;
                    case ModifierKey.Shift: flags |= ModifierKeyFlags.Shift; break;
                    case ModifierKey.Command: flags |= ModifierKeyFlags.Command; break;
                }
            }
            return flags;
        }

        // A slot counts as unchosen when it has no binding, or only bindings on
        // its default element, its number key's element or its legacy element.
        private static bool Unchosen(KeyboardMap map, int action, int slot)
        {
            var bindings = Bindings(map, action);
            if (bindings.Count == 0) return true;
            int defaultId = (slot == 0 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill
                                       : ExtraSkillSlots.RewiredAction.SecondExtraSkill).DefaultKeyboardMap.elementIdentifierId;
            int expected = ExpectedId(map, action, slot == 0 ? KeyCode.Alpha1 : KeyCode.Alpha2);
            // Legacy ids are the letter's char code minus 21: 'x' (120) gives 99 and 'c' (99)
            // gives 78.
            int legacy = (slot == 0 ? 'x' : 'c') - 21;
            foreach (var m in bindings)
            {
                int id = m.elementIdentifierId;
                // Any other element counts as the user's own choice, so the slot is left
                // untouched.
                if (id != defaultId && id != expected && id != legacy) return false;
            }
            return true;
        }

        // A binding's element identifier and its key can disagree. Examine which
        // element a binding's shown key resolves to, and rebind whatever it does
        // not answer for.
        private static bool Repair(KeyboardMap map, int action)
        {
            bool changed = false;
            foreach (var m in Bindings(map, action))
            {
                // Axis bindings and bindings without a key code are never rebound.
                if (m.elementType != ControllerElementType.Button || m.keyboardKeyCode == KeyboardKeyCode.None) continue;
                KeyCode shown = Key(m);
                int expected = ExpectedId(map, action, shown);
                if (expected < 0 || expected == m.elementIdentifierId) continue;
                Log($"repair action {action}: shown {shown} but element {m.elementIdentifierId} ({m.elementIdentifierName}) fired; rebound to {shown}");
                // Pole and modifiers carry over, so only the element changes.
                var pole = m.axisContribution;
                var mods = Modifiers(m);
                map.DeleteElementMap(m.id);
                map.CreateElementMap(action, pole, shown, mods);
                changed = true;
            }
            return changed;
        }

        private static string Describe(KeyboardMap map, int action)
        {
            var bindings = Bindings(map, action);
            // An empty result means no binding. Only the first binding is described.
            if (bindings.Count == 0) return "";
            var first = bindings[0];
            var mods = Modifiers(first);
            // Modifiers included, so a combination is not mistaken for its plain key.
            return Key(first) + (mods == ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        private static bool TryParse(string text, out KeyCode key, out ModifierKeyFlags mods)
        {
            key = KeyCode.None; mods = ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            var parts = text.Split(':');
            // Enum.Parse is case-sensitive and any text after a second colon is ignored. A None
            // key or any parse exception gives false.
            try { key = (KeyCode)System.Enum.Parse(typeof(KeyCode), parts[0]); if (parts.Length > 1) mods = (ModifierKeyFlags)int.Parse(parts[1]); return key != KeyCode.None; }
            catch { return false; }
        }

        private static bool Assign(KeyboardMap map, int action, KeyCode key, ModifierKeyFlags mods, string why)
        {
            // Never claim a combination another action already uses; the action
            // keeps what it has.
            foreach (var m in map.AllMaps)
            {
                if (m.actionId == action) continue;
                // A clash needs the same key code and the same modifier flags, so Shift+X does not
                // block plain X.
                if ((int)m.keyboardKeyCode == (int)key && Modifiers(m) == mods)
                {
                    Log($"not assigning {key} to action {action} ({why}): already used by action {m.actionId}; keeping {Describe(map, action)}");
                    return false;
                }
            }
            var bindings = Bindings(map, action);
            // If exactly this binding already sits on the expected element, nothing changes, and
            // false keeps the caller from requesting a save.
            if (bindings.Count == 1 && Key(bindings[0]) == key && Modifiers(bindings[0]) == mods && ExpectedId(map, action, key) == bindings[0].elementIdentifierId) return false;
            // All of the action's bindings are replaced by one positive binding.
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Pole.Positive, key, mods);
            Log($"action {action} -> {key} ({why})");
            return true;
        }

        private static ConfigEntry<string> Entry(UserProfile profile)
        {
            // Binding the same section and key again returns the existing entry. A new entry
            // starts as "".
            return Plugin.Instance.Config.Bind(
                Section,
                "Profile " + profile.fileName,
                "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Madara restores them if they are lost). " +
                "Delete the line to give this profile X and C again.");
        }

        /// <summary>
        /// This holds the profiles whose saved pair was applied this run. Remember ignores all
        /// others.
        /// </summary>
        private static readonly HashSet<string> checkedProfiles = new HashSet<string>();

        // Apply a profile's own choice. A profile without any saved entry gets
        // X and C.
        private static void Check(UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            var map = profile.keyboardMap;
            int[] slots = Slots;
            bool changed = false;
            // Repair runs on every load, not just the first per profile.
            foreach (int action in slots) changed |= Repair(map, action);
            // Once per profile per run, at the profile's own load.
            if (checkedProfiles.Add(profile.fileName))
            {
                var entry = Entry(profile);
                // An empty value splits into one part, so only the default branch below can apply
                // to it.
                var saved = entry.Value.Split(',');
                for (int slot = 0; slot < 2; slot++)
                {
                    if (!Unchosen(map, slots[slot], slot)) continue;
                    KeyCode key; ModifierKeyFlags mods;
                    // A value such as "," has two parts but neither parses, and it is not empty,
                    // so the slot is left as it is.
                    if (saved.Length == 2 && TryParse(saved[slot], out key, out mods))
                        changed |= Assign(map, slots[slot], key, mods, "restoring this profile's own choice");
                    else if (entry.Value == "")
                        changed |= Assign(map, slots[slot], slot == 0 ? KeyCode.X : KeyCode.C, ModifierKeyFlags.None, "first launch default");
                }
                // The value is rebuilt from the map as it now stands, so a refused assignment
                // records the keys that were kept.
                entry.Value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
                Log($"profile {profile.fileName} extra skill 1={Describe(map, slots[0])} 2={Describe(map, slots[1])}");
            }
            // Persist the pending map deletions/creations to disk.
            if (changed)
            {
                profile.RequestEventualSave();
                // This also reaches Remember through the handler subscribed in Install.
                if (InputBindingDisplayController.onBindingsChanged != null) InputBindingDisplayController.onBindingsChanged();
            }
        }

        // Each profile remembers its own pair, keyed by file name.
        private static void Remember(UserProfile profile)
        {
            // Before its first Check, a profile's map may still hold lost keys, and storing them
            // would overwrite the pair Check is about to restore.
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            var map = profile.keyboardMap;
            int[] slots = Slots;
            // The single | makes sure both slots are repaired.
            if (Repair(map, slots[0]) | Repair(map, slots[1])) profile.RequestEventualSave();
            var entry = Entry(profile);
            string value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
            // The config is written only when the pair actually changed.
            if (entry.Value != value)
            {
                entry.Value = value;
                Log($"remembered profile {profile.fileName} extra skill keys {value}");
            }
        }
    }
}
