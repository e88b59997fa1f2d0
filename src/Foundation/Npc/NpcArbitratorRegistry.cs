/*
 * Static map from MonsterAI instance id to its arbitrator, read by the AI dispatch hook and swept
 * by RequestNear. Id 0 and null arbitrators are ignored on write, and registering an id again
 * replaces the earlier arbitrator.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    // Live arbitrators addressed by MonsterAI instance id.
    public static class NpcArbitratorRegistry
    {
        private static readonly Dictionary<int, NpcIntentArbitrator> _arbitrators =
            new Dictionary<int, NpcIntentArbitrator>(64);

        public static void Register(int aiInstanceId, NpcIntentArbitrator arbitrator)
        {
            if (aiInstanceId == 0 || arbitrator == null) return;
            _arbitrators[aiInstanceId] = arbitrator;
        }

        /// <summary>
        /// Removes whatever is registered under the id, whichever owner it belongs to.
        /// </summary>
        public static void Unregister(int aiInstanceId)
        {
            if (aiInstanceId == 0) return;
            _arbitrators.Remove(aiInstanceId);
        }

        // Compare-before-remove so a stale owner never removes a newer registration.
        public static void Unregister(int aiInstanceId, NpcIntentArbitrator expected)
        {
            if (aiInstanceId == 0 || expected == null) return;
            if (_arbitrators.TryGetValue(aiInstanceId, out NpcIntentArbitrator current) && (object)current == (object)expected)
                _arbitrators.Remove(aiInstanceId);
        }

        public static bool TryGet(int aiInstanceId, out NpcIntentArbitrator arbitrator) =>
            _arbitrators.TryGetValue(aiInstanceId, out arbitrator);

        public static void Clear() => _arbitrators.Clear();

        internal static void RequestNear(Vector3 centre, float radius)
        {
            // Comparing squared distances avoids a square root; an arbitrator exactly on the
            // radius is included.
            float radiusSquared = radius * radius;
            foreach (NpcIntentArbitrator arbitrator in _arbitrators.Values)
            {
                if (arbitrator == null) continue;
                if ((arbitrator.Position - centre).sqrMagnitude <= radiusSquared)
                    arbitrator.RequestDecision();
            }
        }
    }
}
