using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// A bounded list of live projectiles, so that an NPC answering a shot can answer the shot itself
    /// rather than only the archer. A shaft already here when the NPC turns, or one released too close
    /// to be glimpsed, is missed if the bow has to be seen first. Kept to recent arrivals and pruned
    /// as they run out, never allocated per frame.
    /// </summary>
    public static class NpcProjectileWatch
    {
        private static readonly List<Projectile> Live = new List<Projectile>(128);
        /// <summary>
        /// m_owner is read by reflection; a field rename in the game would break this lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private const int Max = 128;

        internal static void Register(Projectile projectile)
        {
            if (projectile == null) return;
            // At capacity the oldest entry is dropped, so the list never grows past 128.
            if (Live.Count >= Max) Live.RemoveAt(0);
            Live.Add(projectile);
        }

        /// <summary>
        /// The nearest enemy shot this one could be struck by, and the way off its course. <c>side</c>
        /// is a unit vector perpendicular to the incoming shaft; committing to a dodge along it clears
        /// the line where stepping back along it merely stands one deeper. Friendly and spent shots are
        /// ignored.
        /// </summary>
        public static bool TryFindThreat(Character self, out Vector3 side)
        {
            side = Vector3.zero;
            if (self == null) return false;
            Vector3 at = self.transform.position;
            float best = float.MaxValue;
            // The list is walked backwards so RemoveAt does not skip the next element.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Projectile shaft = Live[i];
                if (shaft == null || !shaft.isActiveAndEnabled)
                {
                    Live.RemoveAt(i);
                    continue;
                }

                Character archer = Owner(shaft);
                // Shots with no owner are still treated as threats; only the body's own shots and
                // those of non-enemies are skipped.
                if (archer == self || (archer != null && !BaseAI.IsEnemy(self, archer))) continue;

                Vector3 delta = shaft.transform.position - at;
                // Only shafts from 1 below to 3.5 above the body's position count as at body
                // height.
                if (delta.y < -1f || delta.y > 3.5f) continue;
                Vector3 velocity = shaft.GetVelocity();
                if (!NpcSurvivalRules.ProjectileThreat(delta.x, delta.z, velocity.x, velocity.z, out float turn)) continue;
                // Squared flat distance is enough to pick the nearest; for example, 3 across and 4
                // deep gives 25, against a best of 16.
                float distance = delta.x * delta.x + delta.z * delta.z;
                if (distance >= best) continue;
                best = distance;
                Vector3 along = new Vector3(velocity.x, 0f, velocity.z).normalized;
                // Up crossed with the flight direction is horizontal and perpendicular to it; turn
                // picks which side.
                side = Vector3.Cross(Vector3.up, along) * turn;
            }

            // best only moves off MaxValue when some shaft passed every test.
            return best < float.MaxValue;
        }

        internal static void Clear() => Live.Clear();
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class NpcProjectileWatchPatch
    {
        private static void Postfix(Projectile __instance) => NpcProjectileWatch.Register(__instance);
    }
}
