/*
 * Presentation checks for a charging cast. The first tells whether a channel is still short of its
 * minimum time, with "chronosphere" excluded. The second clamps the charge to 1..rank maximum and
 * reads non-finite values as 1. The third tells whether a "bala_piedra" cast sits at full charge
 * within a small tolerance.
 */
namespace PRIRONOR.Magic.Definitions
{
    internal static class CastChargePresentationRules
    {
        internal static bool BelowMinimum(MagicSpellDefinition spell, bool channeling, float elapsed, float minimum)
            => channeling && spell.Id != "chronosphere" && MagicProjectileRules.HasMinimumChannel(spell) && elapsed < minimum;

        internal static float Charge(float charge, int rank)
            => float.IsNaN(charge) || float.IsInfinity(charge)
            ? 1f : System.Math.Max(1f, System.Math.Min(MagicChargeRules.MaxCharge(rank), charge));

        internal static bool StraightStoneBullet(MagicSpellDefinition spell, float charge, int rank)
            => spell != null && spell.Id == "bala_piedra"
            && !(float.IsNaN(charge) || float.IsInfinity(charge))
            && charge >= MagicChargeRules.MaxCharge(rank) - 0.0001f;
    }
}
