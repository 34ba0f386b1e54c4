// Stand-in for RoR2's teams (game not available here): team indices, masks, each object's team and the friendly-fire rule.
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask all = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };

        public bool HasTeam(TeamIndex t) => t >= 0 && t < TeamIndex.Count && (a & (1 << (int)t)) != 0;
        public void RemoveTeam(TeamIndex t) { if (t >= 0 && t < TeamIndex.Count) a &= (byte)~(1 << (int)t); }
        public static TeamMask AllExcept(TeamIndex t) { TeamMask m = all; m.RemoveTeam(t); return m; }
        public static TeamMask GetEnemyTeams(TeamIndex t) { TeamMask m = AllExcept(t); m.RemoveTeam(TeamIndex.Neutral); return m; }
    }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public bool hideAllyCardDisplay;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                _teamIndex = value;
                SetHurtBoxTeams();
            }
        }

        void Start() { SetHurtBoxTeams(); }

        // Every hurt box under the body carries the body's team (the search and target rules read it).
        void SetHurtBoxTeams()
        {
            foreach (HurtBox h in GetComponentsInChildren<HurtBox>(true)) h.teamIndex = _teamIndex;
        }

        public static TeamIndex GetObjectTeam(GameObject o)
        {
            TeamComponent tc = o ? o.GetComponent<TeamComponent>() : null;
            return tc ? tc.teamIndex : TeamIndex.None;
        }
    }

    public static class FriendlyFireManager
    {
        public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;

        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            TeamIndex v = victim && victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex
                : TeamComponent.GetObjectTeam(victim ? victim.gameObject : null);
            if (attackerTeam == TeamIndex.None || v == TeamIndex.None || v != attackerTeam) return true;
            return friendlyFireMode != FriendlyFireMode.Off;
        }
    }
}
