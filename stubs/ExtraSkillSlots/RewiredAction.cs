// Stand-in for ExtraSkillSlots: its Rewired actions. Plain own code written from the plug-in's calls.
using Rewired;

namespace ExtraSkillSlots
{
    public class RewiredAction
    {
        public int ActionId { get; set; }
        public ActionElementMap DefaultKeyboardMap { get; set; }
        public static RewiredAction FirstExtraSkill { get; set; }
        public static RewiredAction SecondExtraSkill { get; set; }
    }
}
