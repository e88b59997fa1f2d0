/*
 * A player caster hits players only when both have PvP on, and hits others only when they are
 * untamed AI enemies. Other casters follow the enemy flag alone.
 */
namespace PRIRONOR.Weapons.Clubs;

internal static class ClubHostilityRules
{
    internal static bool Hostile(
        bool casterIsPlayer,
        bool victimIsPlayer,
        bool casterPvp,
        bool victimPvp,
        bool victimTamed,
        bool baseEnemy)
    {
        if (casterIsPlayer)
            return victimIsPlayer
                ? casterPvp && victimPvp
                : !victimTamed && baseEnemy;
        return baseEnemy;
    }
}
