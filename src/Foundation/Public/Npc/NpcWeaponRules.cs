/*
 * Pure checks for when an NPC should draw a sheathed weapon or put its weapon away.
 */
namespace PRIRONOR.Foundation.Public.Npc;

public static class NpcWeaponRules
{
    public static bool NeedsDraw(bool handsEmpty, bool hasSheathed, bool fightsSheathed) => handsEmpty && hasSheathed && !fightsSheathed;
    /// <summary>
    /// Sheathing waits until at least sheatheAfterSeconds have passed since combat, with no target,
    /// alert or attack in progress.
    /// </summary>
    public static bool MaySheathe(bool holdsWeapon, bool hasTarget, bool alerted, bool inAttack, float secondsSinceCombat, float sheatheAfterSeconds) => holdsWeapon && !hasTarget && !alerted && !inAttack && secondsSinceCombat >= sheatheAfterSeconds;
}
