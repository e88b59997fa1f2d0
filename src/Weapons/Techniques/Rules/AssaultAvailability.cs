/*
 * Assault availability; Ready is zero, and InvalidState comes before NotLearned.
 */
namespace PRIRONOR.Weapons.Techniques.Rules
{
    internal enum AssaultAvailability
    {
        Ready,
        InvalidState,
        NotLearned,
        Cooldown,
        InsufficientStamina
    }
}
