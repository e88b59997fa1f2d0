/*
 * Six adventurer roles, numbered 0 to 5 in declaration order.
 */
namespace PRIRONOR.Companions.Backpack
{
    internal enum AdventurerRole
    {
        Swordsman,
        Tank,
        OffensiveMage,
        Healer,
        Archer,
        Explorer
    }
}
