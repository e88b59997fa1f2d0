/*
 * Works out a player's combat power for encounter logic. Own prefers the best combat ladder
 * result, and otherwise it combines a baseline with evaluated progression. Publish runs only for
 * the owning local player: it floors Own and writes it under the given key and a fixed current
 * key, each only when changed. Near folds, through NearbyPower, the current published values of
 * living players inside the radius. A player without one counts through Own if local, but a remote
 * player lacking it makes the result 0, as does finding nobody.
 */
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Shared.Progression
{
    /// <summary>
    /// Per-player power snapshot read by encounter/AI systems.
    /// </summary>
    internal static class EncounterPower
    {
        private const string CurrentSnapshot = "MT.CombatPower.v2";

        internal static float Clamp(float power) { return EncounterPowerRules.Clamp(power); }

        internal static float Own(Player player)
        {
            if (player == null) return 0f;
            int ladder;
            if (PRIRONOR.Foundation.Public.Progression.CombatLadder.TryGetBest(player, out ladder))
                return EncounterPowerRules.FromLadder(ladder);
            return EncounterPowerRules.Combine(EncounterCombatBaseline.Read(player),
                PRIRONOR.Foundation.Public.Progression.PlayerCombatProgression.Evaluate(player));
        }

        internal static float Near(Vector3 point, float radius, string snapshotKey)
        {
            // best starts at 100, and each nearby player's power is folded into it.
            float best = 100f;
            bool found = false;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || (player.transform.position - point).sqrMagnitude > radius * radius) continue;
                ZNetView view = player.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // -1 marks a missing or unreadable snapshot.
                float power = zdo != null ? zdo.GetFloat(CurrentSnapshot, -1f) : -1f;
                if (power < 0f)
                {
                    if (player != Player.m_localPlayer) return 0f;
                    power = Own(player);
                }
                best = EncounterPowerRules.NearbyPower(best, power);
                found = true;
            }
            return found ? best : 0f;
        }

        internal static void Publish(Player player, string snapshotKey)
        {
            if (player == null || player != Player.m_localPlayer) return;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            float power = Mathf.Floor(Own(player));
            // Approximately keeps an unchanged value from causing a ZDO write.
            if (!Mathf.Approximately(zdo.GetFloat(snapshotKey, -1f), power)) zdo.Set(snapshotKey, power);
            if (!Mathf.Approximately(zdo.GetFloat(CurrentSnapshot, -1f), power))
                zdo.Set(CurrentSnapshot, power);
        }
    }
}
