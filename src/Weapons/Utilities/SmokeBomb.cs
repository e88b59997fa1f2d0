/*
 * Defines the North-style util_smoke utility, which applies the "feint" martial posture to the
 * player. Rank, stamina and cooldown come from UtilityRules, and it is usable only while that
 * posture reports itself available.
 */
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class SmokeBomb : UtilityAbility
    {
        internal const string AbilityId = "util_smoke";
        internal const float Duration = 20f;
        internal SmokeBomb() : base(AbilityId, SwordStyle.North,
            UtilityRules.SmokeRank, UtilityRules.SmokeStamina, UtilityRules.SmokeCooldown) { }
        /// <summary>
        /// Delegates to UtilityRules.SmokeCharges; rank 3 gives 4 charges.
        /// </summary>
        internal static int Charges(int rank) { return UtilityRules.SmokeCharges(rank); }
        internal override bool CanApply(SwordPlayerSession session) { return MartialPostureEffect.Available("feint"); }
        internal override void Apply(SwordPlayerSession session)
        {
            MartialPostureEffect.Apply(session.Player,
                "feint");
        }
    }
}
