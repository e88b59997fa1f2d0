namespace PRIRONOR.Companions.World
{
    // A mission group's phase as stored in the ZDO; the values are AdventurerGroupRules' Attacking, Travelling and Camping.
    internal enum AdventurerGroupPhase
    {
        Attack = AdventurerGroupRules.Attacking,
        Trail = AdventurerGroupRules.Travelling,
        Camp = AdventurerGroupRules.Camping
    }
}
