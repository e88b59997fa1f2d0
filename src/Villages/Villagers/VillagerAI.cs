/*
 * Villager roles and activities; the defaults are Farmer and Work, both zero.
 */
using UnityEngine;
namespace PRIRONOR.Villages.Villagers
{
    internal enum VillagerRole
    {
        Farmer,
        Woodcutter,
        Elder,
        Innkeeper
    }

    internal enum VillagerActivity
    {
        Work,
        Gather,
        Rest
    }
}
