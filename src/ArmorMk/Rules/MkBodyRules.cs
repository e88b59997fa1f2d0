using UnityEngine;

namespace PRIRONOR.ArmorMk.Rules
{
    internal static class MkBodyRules
    {
        /// <summary>
        /// Share of max health regenerated per second from the body support, kept within 0 to 1.
        /// </summary>
        internal static float ExtraRegeneration(float fraction)
        {
            return float.IsNaN(fraction) ? 0f : Mathf.Clamp01(fraction);
        }
    }
}
