/*
 * An incoming priority equal to or above the active one replaces it.
 */
namespace PRIRONOR.Foundation.Movement;

internal static class MovementPriorityRules
{
    internal static bool CanReplace(int incoming, int active) => incoming >= active;
}
