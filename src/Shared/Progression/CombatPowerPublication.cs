/*
 * Computes a player's combat power, publishes it to the player's ZDO, and finds the weakest power
 * among players near a point. Publish writes the floored value under the caller's key and under a
 * fixed key. Near reads only the fixed key from others and falls back to a live computation only
 * for the local player.
 */
namespace PRIRONOR.Shared.Progression
{
    using PRIRONOR.Foundation.Public.Progression;
    using UnityEngine;

    internal static class CombatPowerPublication
    {
        const string CurrentSnapshot = "PRIRONOR.CombatPower.v2";
        internal static float Clamp(float power) => GuildPower.Clamp(power);

        // A ladder tier takes precedence; otherwise the local estimate is
        // combined with the visible combat progression.
        internal static float Own(Player player)
        {
            if (player == null) return 0;
            if (CombatLadder.TryGetBest(player, out int tier)) return GuildPower.FromLadder(tier);
            var visible = PlayerCombatProgression.Evaluate(player);
            return GuildPower.Combine(LocalCombatPower.Read(player), visible);
        }

        internal static float Near(Vector3 point, float radius, string snapshotKey)
        {
            // The weakest value starts at 100 and is folded with GuildPower.NearbyPower. If no
            // live player is in range, the result is 0.
            var weakest = 100f; bool found = false;
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // The distance is compared squared against radius * radius.
                if (player == null || player.IsDead() || (player.transform.position - point).sqrMagnitude > radius * radius) continue;
                var view = player.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // -1 marks a missing ZDO or a missing published value.
                float value = zdo != null ? zdo.GetFloat(CurrentSnapshot, -1f) : -1;
                // Remote players may be unloaded locally. A search must not then
                // publish the host's own power as that trainee, so missing data
                // keeps the caller fail-closed.
                if (value < 0) { if (player != Player.m_localPlayer) return 0; value = Own(player); }
                weakest = GuildPower.NearbyPower(weakest, value); found = true;
            }
            return found ? weakest : 0;
        }
        internal static void Publish(Player player, string snapshotKey)
        {
            if (player == null || player != Player.m_localPlayer) return;
            var view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Publishing floors the value, so 37.8 is stored as 37.
            var zdo = view.GetZDO(); float value = Mathf.Floor(Own(player));
            // Each key is written only when its stored value differs, so repeated calls leave the
            // ZDO unchanged.
            if (!Mathf.Approximately(zdo.GetFloat(snapshotKey, -1), value)) zdo.Set(snapshotKey, value);
            if (!Mathf.Approximately(zdo.GetFloat(CurrentSnapshot, -1), value)) zdo.Set(CurrentSnapshot, value);
        }
    }
}
