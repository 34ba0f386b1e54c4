// Stand-in for RoR2's character-select UI and console variables (game not available here): survivor picking in the lobby.
using RoR2;

namespace RoR2.UI
{
    // Picks the survivor for its local user, refusing survivors the profile has not unlocked. On start it
    // restores the profile's last pick, or the first unlocked survivor.
    public class CharacterSelectController : UnityEngine.MonoBehaviour
    {
        public LocalUser localUser;

        void Start()
        {
            if (localUser == null || !localUser.currentNetworkUser || localUser.currentNetworkUser.bodyIndexPreference != BodyIndex.None) return;
            SurvivorDef pref = localUser.userProfile.GetSurvivorPreference();
            if (pref && SelectSurvivor(pref.survivorIndex)) return;
            foreach (SurvivorDef d in SurvivorCatalog.orderedSurvivorDefs)
                if (!d.hidden && SelectSurvivor(d.survivorIndex)) return;
        }

        public bool SelectSurvivor(SurvivorIndex survivor)
        {
            SurvivorDef d = SurvivorCatalog.GetSurvivorDef(survivor);
            if (!d || localUser == null || !localUser.currentNetworkUser || !localUser.userProfile.HasSurvivorUnlocked(survivor)) return false;
            localUser.currentNetworkUser.SetSurvivorPreferenceClient(d);
            return true;
        }
    }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar { }
}
