/*
 * Four combat posture values; Melee is value zero and the default.
 */
namespace PRIRONOR.Companions.Orders
{
    internal enum CombatPosture
    {
        Melee,
        Vanguard,
        Ranged,
        Support
    }
}
