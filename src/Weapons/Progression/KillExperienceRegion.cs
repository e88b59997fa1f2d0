/*
 * Kill-experience regions: seven biomes, then Bosses at seven.
 */
namespace PRIRONOR.Weapons.Progression
{
    internal enum KillExperienceRegion
    {
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        Ashlands,
        Bosses
    }
}
