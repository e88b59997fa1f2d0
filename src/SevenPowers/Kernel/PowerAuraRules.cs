/*
 * Holds one shared aura constant, Taken, fixed at compile time.
 */
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    internal static class PowerAuraRules
    {
        internal const float Taken = 0.55f;
    }
}
