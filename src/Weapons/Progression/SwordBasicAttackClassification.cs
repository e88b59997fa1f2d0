/*
 * Tells whether the session's player has any special attack readied, so that a swing counts as
 * enhanced rather than basic.
 */
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Progression
{
    internal static class SwordBasicAttackClassification
    {
        internal static bool IsEnhanced(Player player)
        {
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            // Another player, or no session at all, counts as a basic attack.
            if (session == null || session.Player != player)
            {
                return false;
            }
            // Any single readied state is enough: a prepared or sped-up fist move, pending weapon
            // attacks or techniques, or a prepared slash, cleave, lunge, bow skill or weapon art.
            return session.Fists.PreparedId != null ||
                session.Fists.AnimationFactor > 1f ||
                session.PreparedWeaponAttacks.Pending.Count > 0 ||
                session.Techniques.Prepared.Count > 0 ||
                session.AirSlash.Prepared ||
                session.AxeCleave.IsPrepared ||
                session.SpearLunge.IsPrepared ||
                session.BowPiercing.IsPrepared ||
                session.BowGod.IsPrepared ||
                session.BowBind.IsPrepared ||
                session.BowRain.IsPrepared ||
                !string.IsNullOrEmpty(session.WeaponArts.PreparedId);
        }
    }
}
