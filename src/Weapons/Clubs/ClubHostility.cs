/*
 * Decides whether a caster may affect a victim. Null, self or dead victims are never hostile. PvP
 * flags are read only when both sides are players, and the AI enemy check only when they are not.
 */
namespace PRIRONOR.Weapons.Clubs;

internal static class ClubHostility
{
    internal static bool Hostile(Character caster, Character victim)
    {
        if (caster == null || victim == null || caster == victim || victim.IsDead()) return false;
        var casterIsPlayer = caster.IsPlayer();
        var victimIsPlayer = victim.IsPlayer();
        var bothPlayers = casterIsPlayer && victimIsPlayer;
        return ClubHostilityRules.Hostile(
            casterIsPlayer,
            victimIsPlayer,
            bothPlayers && caster.IsPVPEnabled(),
            bothPlayers && victim.IsPVPEnabled(),
            victim.IsTamed(),
            !bothPlayers && BaseAI.IsEnemy(caster, victim));
    }
}
