// Stand-in for ExtraSkillSlots: its Rewired actions. Plain own code written from the plug-in's calls.
using Rewired;
using UnityEngine;

namespace ExtraSkillSlots
{
    /// <summary>
    /// The extra skill actions: ids 100 and 101 (the game's own actions use lower ids), bound to F
    /// and G in a new profile.
    /// </summary>
    public class RewiredAction
    {
        public int ActionId { get; set; }
        public ActionElementMap DefaultKeyboardMap { get; set; }
        public static RewiredAction FirstExtraSkill { get; set; } = Make(100, KeyCode.F);
        public static RewiredAction SecondExtraSkill { get; set; } = Make(101, KeyCode.G);

        private static RewiredAction Make(int actionId, KeyCode key)
        {
            var binding = ActionElementMap.ForKey(actionId, Pole.Positive, key, ModifierKeyFlags.None);
            return new RewiredAction { ActionId = actionId, DefaultKeyboardMap = binding };
        }
    }
}
