// Stand-in for ExtraSkillSlots: ExtraSkillSlots. Plain own code written from the plug-in's calls.
using UnityEngine;
using RoR2;

namespace ExtraSkillSlots
{
    /// <summary>The extra skill buttons, pushed each tick beside the body's InputBankTest.</summary>
    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1;
        public InputBankTest.ButtonState extraSkill2;
    }

    /// <summary>The extra skill slots; GenericCharacterMain runs the first two on a fresh press.</summary>
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;

        // A body with extra slots gets the extra buttons too.
        private void Awake()
        {
            if (!GetComponent<ExtraInputBankTest>()) gameObject.AddComponent<ExtraInputBankTest>();
        }
    }
}
