// Stand-in for the ExtraSkillSlots helper mod (not available here): four more skill slots and their buttons.
// The mod's addition to GenericCharacterMain.PerformInputs lives in the stand-in GenericCharacterMain.
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
        public GenericSkill extraThird;
        public GenericSkill extraFourth;

        // The mod gives every body with extra slots the matching input bank.
        void Awake()
        {
            if (!GetComponent<ExtraInputBankTest>()) gameObject.AddComponent<ExtraInputBankTest>();
        }
    }

    public class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1, extraSkill2, extraSkill3, extraSkill4;
    }
}
