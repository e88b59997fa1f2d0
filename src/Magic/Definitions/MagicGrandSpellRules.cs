/*
 * Classifies spell ids as weather invocations or grand spells by exact, case-sensitive lookup in
 * two fixed sets, then applies what those classes get: a cooldown floor, a per-rank mana surcharge
 * for weather, and a channel that must be finished. DurationScale and BaseRecite are rank formulas
 * that apply to any spell. A null id never matches either set.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Weather invocations and invariant special/grand spells.</summary>
    public static class MagicGrandSpellRules
    {
        /// <summary>
        /// Cooldown floors: Cooldown raises a smaller configured cooldown to these values but never
        /// lowers a larger one.
        /// </summary>
        public const float WeatherCooldown = 120f;
        public const float GrandCooldown = 60f;
        /// <summary>
        /// A single 25% step, used for the weather mana surcharge per rank above 3 and for the
        /// duration bonus per school rank above the spell rank.
        /// </summary>
        public const float PerRank = .25f;
        static readonly HashSet<string> Weather = new HashSet<string>(StringComparer.Ordinal)
        { "despejar_cielo","diluvio","ventisca","cumulonimbus","tormenta_electrica","huracan" };
        static readonly HashSet<string> Grand = new HashSet<string>(StringComparer.Ordinal)
        { "infierno","sol_negro","impacto_astral","haz_abrasador","nova_ignea","cero_absoluto","peso_cielo","gravedad_cero","terremoto","fortaleza_tierra" };

        public static bool IsWeather(string id) { return null != id && Weather.Contains(id); }
        public static bool IsGrand(string id) { return null != id && Grand.Contains(id); }
        /// <summary>
        /// Besides weather and grand ids, the two named ids must also finish their channel;
        /// HasMinimumChannel in the projectile rules builds on this.
        /// </summary>
        public static bool MustFinishChannel(MagicSpellDefinition spell)
        {
            return null != spell && ("chronosphere" == spell.Id || "destello" == spell.Id || IsWeather(spell.Id) || IsGrand(spell.Id));
        }
        public static float Cooldown(string id, float cooldown)
        {
            if (IsWeather(id)) return Math.Max(cooldown, WeatherCooldown);
            if (IsGrand(id)) return Math.Max(cooldown, GrandCooldown);
            return cooldown;
        }
        public static float ManaCost(string id, MagicRank rank, float cost)
        {
            // Example: rank 5 gives 1 + .25 × 2 = 1.5 times the cost, while rank 3 or lower pays
            // the base cost.
            return IsWeather(id) ? cost * (1f + PerRank * Math.Max(0, (int)rank - 3)) : cost;
        }
        public static float DurationScale(int schoolRank, MagicRank spellRank)
        {
            // Example: school rank 5 casting a rank 3 spell gives 1 + .25 × 2 = 1.5, and a school
            // rank at or below the spell rank gives 1.
            return 1f + PerRank * Math.Max(0, schoolRank - (int)spellRank);
        }

        /// <summary>Rank-only reciting time.</summary>
        public static float BaseRecite(MagicRank rank)
        {
            // Ranks 0 to 2 take 1 second, ranks 3, 4 and 5 take 1.5, 2 and 3 seconds, and any rank
            // above 5 takes 4.
            switch ((int)rank) { case 3: return 1.5f; case 4: return 2f; case 5: return 3f; default: return (int)rank < 3 ? 1f : 4f; }
        }
    }
}
