/*
 * Decides which support spells are cast at a chosen target and checks that the target is within 10
 * metres using squared distance. It also doubles the purge multiplier when the target is poisoned
 * or burning.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Definitions
{
    public static class MagicSupportRules
    {
        public static float AbsolutePurgeDamageMultiplier(bool poisoned, bool burning)
        {
            return (poisoned || burning) ? 2f : 1f;
        }
    }

    public static class MagicSupportTargetRules
    {
        public const float Range = 10f;
        /// <summary>
        /// The lookup is ordinal and case-sensitive, so ids must match these lowercase strings
        /// exactly.
        /// </summary>
        private static readonly HashSet<string> Directed = new HashSet<string>(StringComparer.Ordinal)
        {
            "curar", "curacion_mayor", "regeneracion", "antidoto", "purificar", "resistencia", "escudo_menor",
            "barrera_flechas", "barrera_reflectante", "piel_piedra", "curacion_area", "curacion_total",
            "renacer", "purificacion_area", "sangre_templada", "escudo_grupo", "barrera_sagrada", "fortaleza_divina", "santuario"
        };

        public static bool Supports(string spellId) { return spellId != null && Directed.Contains(spellId); }
        /// <summary>
        /// Comparing against 100, the square of the range, avoids a square root. NaN and negative
        /// inputs are rejected.
        /// </summary>
        public static bool WithinRange(float squaredDistance) { return !float.IsNaN(squaredDistance) && squaredDistance >= 0f && squaredDistance <= Range * Range; }
    }
}
