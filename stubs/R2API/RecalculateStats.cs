// Stand-in for R2API's RecalculateStatsAPI (library not available here): the stat hook CharacterBody.RecalculateStats raises.
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        // Called by the CharacterBody stand-in once per recalculation.
        internal static void Raise(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);

        public class StatHookEventArgs : System.EventArgs
        {
            // "Add" terms are added to the base (or per-level) value; "MultAdd" terms add to a multiplier that starts at 1;
            // the "ReductionMultAdd" terms add to a divisor that starts at 1.
            public float baseHealthAdd, levelHealthAdd, healthMultAdd;
            public float baseRegenAdd, levelRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, levelMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
            public float baseJumpPowerAdd, levelJumpPowerAdd, jumpPowerMultAdd;
            public float baseDamageAdd, levelDamageAdd, damageMultAdd;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd;
            public float critAdd, critDamageMultAdd;
            public float armorAdd, armorMultAdd;
        }
    }
}
