/*
 * Splits the fertilidad spell into two phases that share the static _prepared selection.
 * PrepareCost snapshots the targets and their cost, TryGetPreview reads that snapshot, and the
 * registered Execute consumes it. PrepareCost must run before Execute, or the cast fails.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.World;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Execution.Spells
{
    /// <summary>Fertilidad: a field of targets around the caster is prepared before costs and committed on cast.</summary>
    internal static class FertilitySpell
    {
        /// <summary>
        /// Shared by prepare, preview and execute; null means no selection is pending.
        /// </summary>
        private static FertilityTargets.Selection _prepared;

        internal static void Register()
        {
            SpellEffectRegistry.Register("fertilidad", Execute);
        }

        /// <summary>Snapshots the field before costs. Returns -1 when nothing was prepared.</summary>
        internal static float PrepareCost(Player player, MagicSpellDefinition spell, int schoolRank)
        {
            _prepared = FertilityTargets.Prepare(player, schoolRank);
            return _prepared != null ? _prepared.Cost : -1f;
        }

        internal static bool TryGetPreview(out int count, out bool animals, out bool breeding, out float nominalCost)
        {
            count = _prepared != null ? _prepared.Count : 0;
            animals = _prepared != null && _prepared.Animals;
            // Breeding is only reported when animals are also reported.
            breeding = animals && _prepared.Breeding;
            nominalCost = _prepared != null ? _prepared.Cost : -1f;
            return _prepared != null;
        }

        private static SpellOutcome Execute(Player player, MagicSpellDefinition spell, MagicCastContext context)
        {
            var snapshot = _prepared;
            // The selection is cleared before Commit, so each snapshot is used at most once
            // whether Commit succeeds or not.
            _prepared = null;
            return snapshot != null && snapshot.Commit(player) ? SpellOutcome.Useful : SpellOutcome.Failed;
        }
    }
}
