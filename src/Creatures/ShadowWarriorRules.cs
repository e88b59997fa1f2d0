/*
 * Decides shadow-actor rules: ordinal exact matches on a prefab name and a display token, a
 * hostility exemption between allied NPCs and shadows that works in either argument order, and an
 * opacity that falls linearly to zero over the last two seconds before an end time.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Creatures
{
    internal static class ShadowWarriorRules
    {
        internal const double FadeSeconds = 2;
        internal static bool IsShadow(string prefab)
        {
            return string.Equals(prefab, "ShadowPerson", StringComparison.Ordinal);
        }

        internal static bool IsShadowToken(string token)
        {
            return string.Equals(token, "$enemy_shadowperson", StringComparison.Ordinal);
        }

        internal static bool IgnoreNpcHostility(bool firstAlliedNpc, string firstToken,
            bool secondAlliedNpc, string secondToken)
        {
            return firstAlliedNpc && IsShadowToken(secondToken)
                || secondAlliedNpc && IsShadowToken(firstToken);
        }

        internal static float Opacity(double now, double ends)
        {
            // Any non-finite time makes the actor fully transparent. Example: ends 1.5 s ahead
            // gives 0.75; more than 2 s ahead clamps to 1, and past the end clamps to 0.
            if (double.IsNaN(now) || double.IsNaN(ends) || double.IsInfinity(now)
                || double.IsInfinity(ends)) return 0f;
            return (float)Math.Max(0d, Math.Min(1d, (ends - now) / FadeSeconds));
        }
    }
}
