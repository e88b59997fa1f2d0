/*
 * Provides small numeric rules for rank-scaled repulsion radius and impulse, a charge-based colour
 * ramp for fire projectiles, and rising-edge detection for projectile impacts.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Definitions
{
    internal static class PerceptionRepulsionRules
    {
        internal const float RepulsionCooldown = 9f;
        /// <summary>
        /// Rank is capped at 6 before the required rank is subtracted, and the result is never
        /// negative.
        /// </summary>
        private static int Above(int rank, int required) { return Math.Max(0, Math.Min(6, rank) - required); }
        /// <summary>
        /// Rank 1 gives a radius of 7. Each further rank adds 0.6, so rank 6 gives 10, which is the
        /// cap. The impulse at rank 6 is 240 × 1.4 = 336.
        /// </summary>
        internal static float RepulsionRadius(int rank) { return Math.Min(10f, 7f + .6f*Above(rank,1)); }
        internal static float RepulsionImpulse(int rank) { return Math.Min(336f, 240f*(1f+.08f*Above(rank,1))); }
    }

    internal static class ProjectileChargeColorRules
    {
        internal static void Fire(float charge, out float r, out float g, out float b)
        {
            // Charge 1 maps to t = 0, giving colour (1, .45, .1). Charge 2.5 maps to t = .5,
            // giving (.25, .45, 1). Charge 4 and above maps to t = 1, giving (.62, .25, 1).
            float t = float.IsNaN(charge)?0f:Math.Max(0f,Math.Min(1f,(charge-1f)/3f));
            if(t<.5f){ float u=t*2f; r=1f-.75f*u; g=.45f; b=.1f+.9f*u; }
            else { float u=(t-.5f)*2f; r=.25f+.37f*u; g=.45f+(.25f-.45f)*u; b=1f; }
        }
    }

    /// <summary>
    /// A hit is accepted only on the transition from not hit to hit, so repeated hit reports do not
    /// count twice.
    /// </summary>
    internal static class ProjectileImpactRules { internal static bool Accepted(bool wasHit, bool nowHit) { return !wasHit && nowHit; } }
}
