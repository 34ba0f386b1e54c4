using ExtraSkillSlots;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // The keys of the two extra skill slots of the local player's body: X casts Ephemeral
    // (ExtraSkillLocator.extraFirst) and C casts Tsukuyomi (extraSecond).
    public sealed class Inputs : MonoBehaviour
    {
        public static KeyCode EphemeralKey = KeyCode.X, TsukuyomiKey = KeyCode.C;

        public static void Install() { Plugin.Instance.gameObject.AddComponent<Inputs>(); }

        void Update()
        {
            foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList)
            {
                CharacterBody b = u != null ? u.cachedBody : null;
                ExtraSkillLocator x = b ? b.GetComponent<ExtraSkillLocator>() : null;
                if (!x || !b.hasEffectiveAuthority) continue;
                if (Input.GetKeyDown(EphemeralKey) && x.extraFirst) x.extraFirst.ExecuteIfReady();
                if (Input.GetKeyDown(TsukuyomiKey) && x.extraSecond) x.extraSecond.ExecuteIfReady();
            }
        }
    }
}
