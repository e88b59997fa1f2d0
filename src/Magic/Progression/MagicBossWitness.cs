/*
 * Relays boss defeat events from the shared witness to magic progression, recording a boss witness
 * for the player and ignoring the prefab name. Bind and Unbind add or remove a single
 * subscription, guarded by a flag.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Magic.Progression
{
    /// <summary>
    /// Forwards the framework-owned boss defeat witness to magic progression.
    /// </summary>
    internal static class MagicBossWitness
    {
        /// <summary>
        /// Stops repeated Bind calls from subscribing the handler twice, and makes Unbind do
        /// nothing when nothing was bound.
        /// </summary>
        private static bool _bound;

        internal static void Bind()
        {
            if (_bound) return;
            BossDefeatWitness.Witnessed += OnWitnessed;
            _bound = true;
        }

        internal static void Unbind()
        {
            if (!_bound) return;
            BossDefeatWitness.Witnessed -= OnWitnessed;
            _bound = false;
        }

        private static void OnWitnessed(Player player, string prefab) { MagicProgressionRuntime.RecordBossWitness(player); }
    }
}
