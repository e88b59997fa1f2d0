/*
 * Rank 4 and above passes outright; lower ranks pass only once the world holds the
 * "defeated_eikthyr" global key.
 */
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Progression
{
    internal static class EikthyrGate
    {
        internal static bool Met(int rank)
        {
            return rank >= 4 || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
        }
    }
}
