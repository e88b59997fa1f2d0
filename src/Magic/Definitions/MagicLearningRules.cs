/*
 * Decides which source teaches a catalog spell and whether a character may cast it. Gravity spells
 * come from gravity scrolls, a fixed set of ids from runestones, and all others from magic
 * scrolls. Cast checks run in a fixed order (spell present, learned, primary rank, secondary rank)
 * and report the first failure as a reason key string.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure learning and school-rank decisions.</summary>
    public static class MagicLearningRules
    {
        /// <summary>
        /// Ids are matched case-insensitively, unlike the ordinal sets in the other rule classes.
        /// </summary>
        static readonly HashSet<string> RunestoneSpells = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bola_fuego","lanza_hielo",
            "rafaga","hoja_viento",
            "pilar_fuego","bala_piedra",
            "curar","curacion_mayor","antidoto","purificar","escudo_menor","escudo_grupo","espiritu_guia",
            "invocar_lobo","invocar_bestia"
        };

        /// <summary>Classify the source that can teach a catalog spell.</summary>
        public static MagicLearningSource SourceFor(string spellId, MagicSchool school)
        {
            // The school is checked first, so a gravity spell listed as a runestone spell would
            // still come from a gravity scroll.
            if (school == MagicSchool.Gravity) return MagicLearningSource.GravityScroll;
            return null != spellId && RunestoneSpells.Contains(spellId)
                ? MagicLearningSource.Runestone
                : MagicLearningSource.MagicScroll;
        }

        /// <summary>Only the four-school foundation uses finite world defeats.</summary>
        public static bool CanUseDefeatMilestones(MagicSchool school)
        {
            return MagicSchool.Fire == school || MagicSchool.Water == school || MagicSchool.Wind == school || MagicSchool.Earth == school;
        }

        /// <summary>
        /// This overload passes one rank for both schools, so a secondary school can never fail the
        /// rank check on its own.
        /// </summary>
        public static bool CanCast(bool learned, int currentRank, MagicSpellDefinition spell, out string reasonKey)
        {
            return CanCast(learned, currentRank, currentRank, spell, out reasonKey);
        }

        /// <summary>Evaluate learning and rank for a spell and an optional secondary school.</summary>
        public static bool CanCast(bool learned, int primarySchoolRank, int secondarySchoolRank, MagicSpellDefinition spell, out string reasonKey)
        {
            // Stays empty when the cast is allowed.
            reasonKey = string.Empty;
            if (null == spell) { reasonKey = "magic_error_invalid_spell"; return false; }
            if (!learned) { reasonKey = "magic_error_not_learned"; return false; }
            if (primarySchoolRank < (int)spell.RequiredRank) { reasonKey = "magic_error_rank_too_low"; return false; }
            // Both schools must reach the same required rank; e.g. a rank 3 spell with primary
            // rank 4 and secondary rank 2 fails.
            if (spell.SecondarySchool.HasValue && secondarySchoolRank < (int)spell.RequiredRank) { reasonKey = "magic_error_rank_too_low"; return false; }
            return true;
        }
    }
}
