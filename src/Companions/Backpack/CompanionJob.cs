/*
 * Eight companion job values, numbered 0 to 7 in declaration order.
 */
namespace PRIRONOR.Companions.Backpack
{
    internal enum CompanionJob
    {
        Infantry,
        Archer,
        Captain,
        Master,
        Merchant,
        Outlaw,
        Adventurer,
        Villager
    }
}
