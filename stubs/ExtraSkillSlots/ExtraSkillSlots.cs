// Stand-in for the ExtraSkillSlots helper mod (not available here): the extra skill slots the plug-in fills.
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
    }
}
