/*
 * Computes the fill fraction for the shield bar. It uses the support shield when that shield has
 * valid remaining capacity and otherwise falls back to the minor shield.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magic.Definitions
{
    internal static class ShieldCapacityBarRules
    {
        internal static bool TryGetProgress(float supportRemaining, float supportInitial, float minorRemaining, float minorInitial, out float progress)
        {
            if (TryFraction(supportRemaining, supportInitial, out progress)) { return true; }
            return TryFraction(minorRemaining, minorInitial, out progress);
        }

        private static bool TryFraction(float remaining, float initial, out float progress)
        {
            progress = 0f;
            // Depleted, non-positive, NaN or infinite values fail with progress 0, which sends the
            // caller on to the fallback shield.
            if (remaining <= 0f || initial <= 0f || float.IsNaN(remaining) || float.IsInfinity(remaining) ||
                float.IsNaN(initial) || float.IsInfinity(initial))
            { return false; }
            // For example, 30 remaining of 40 gives 0.75. Remaining capacity above the initial
            // value is capped at 1.
            progress = remaining >= initial ? 1f : remaining / initial;
            return true;
        }
    }
}
