/*
 * Builds the earth pillar journal text from two formatted strings joined by a newline. The first
 * holds the school rank, the per-second upkeep derived from the usage resource cost, the cooldown
 * and three fixed values; the second holds mastery progress.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;

namespace PRIRONOR.Magic.Kernel
{
    // Texto del diario para la columna de tierra: rango, mantenimiento,
    // enfriamiento y números de la columna, más el progreso de maestría.
    internal static class EarthPillarJournalDetails
    {
        internal static string Describe(Player player, MagicSpellDefinition spell,
            ActionUsage usage)
        {
            int rank = MagicProgressionRuntime.GetRank(player, spell.School);
            string zero = Tr.Format("earth_pillar_journal_current",
                Tr.Get("magic_rank_" + rank),
                EarthPillarRules.UpkeepPerSecond(usage.ResourceCost),
                usage.CooldownSeconds,
                4.5f,
                80f,
                2.6f);
            int uses = MagicSpellMasteryRules.Uses(player != null ? player.m_customData : null,
                spell.Id);
            int toMaster = MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);
            float mastery = MagicProgressionRuntime.GetSpellMastery(player, spell);
            // Mastery shows only the capped use count and the cost reduction percent; for example,
            // a cost multiplier of 0.85 gives 15. Unlike the area spells, there is no power bonus
            // or next-rank line.
            return zero + "\n" + Tr.Format("earth_pillar_journal_mastery",
                Math.Min(uses, toMaster), toMaster,
                (1f - MagicSpellMasteryRules.CostMultiplier(mastery)) * 100f);
        }
    }
}
