/*
 * Holds per-category cooldown end times for one player at a time. Remaining resets the table when
 * it is queried for a different player. IsReady shows a rounded-up wait message while time is
 * left, and Consume starts a fresh 30-second window.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Consumables;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Consumables
{
    public static class MagicConsumableCooldowns
    {
        public const string Life = "vida";
        public const string Mana = "mana";
        public const string Stamina = "estamina";
        public const string Cleanse = "limpieza";
        public const string Utility = "utilidad";
        public const float CooldownSeconds = 30f;

        private static readonly Dictionary<string, float> Cooldowns =
            new Dictionary<string, float>(System.StringComparer.Ordinal);
        private static Player _owner;

        public static float Remaining(Player player, string category) {
            // Querying for a different player discards all stored end times.
            if (_owner != player) { _owner = player; Cooldowns.Clear(); }
            float end;
            return Cooldowns.TryGetValue(category, out end) ? Mathf.Max(0f, end - Time.time) : 0f;
        }
        public static bool IsReady(Player player, string category) {
            float left = Remaining(player, category);
            if (left <= 0f) return true;
            // Rounds up, so 0.2 s left shows as 1 second.
            int seconds = Mathf.CeilToInt(left);
            player.Message(MessageHud.MessageType.TopLeft, Tr.Format("magia_consumable_wait", seconds));
            return false;
        }
        /// <summary>
        /// Overwrites any earlier end time, which restarts the full window.
        /// </summary>
        public static void Consume(string category) { Cooldowns[category] = Time.time + CooldownSeconds; }
    }
}
