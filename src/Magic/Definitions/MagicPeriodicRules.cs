/*
 * Gives the tick interval in seconds of sustained effects by spell id; regeneration's tick also
 * has its own constant.
 */
using System;
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Canonical sustained-effect cadences.</summary>
    internal static class MagicPeriodicRules
    {
        internal const float RegenerationTickSeconds = 1f;
        static readonly Dictionary<string, float> Intervals = new Dictionary<string, float>(StringComparer.Ordinal)
        { { "lava",1f },{ "haz_abrasador",.25f },{ "nova_ignea",1f },{ "regeneracion",1f },{ "pozo_gravitatorio",.5f } };
        /// <summary>
        /// A null or unlisted id gives 0, which means the spell has no listed cadence.
        /// </summary>
        internal static float Interval(string id) { float v; return null != id && Intervals.TryGetValue(id,out v)?v:0f; }
    }
}
