/*
 * Availability result for the atgeir sweep technique; the default is Ready.
 */
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Polearms
{
    internal enum AtgeirSweepAvailability
    {
        Ready,
        WrongWeapon,
        NotLearned,
        Cooldown,
        InsufficientStamina,
        InvalidState
    }
}
