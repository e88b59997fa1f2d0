/*
 * Charges the player a fixed coin price to restore full health and clear burning and poison, for
 * the player and for each living tamed character within range. If the player carries too few
 * coins, nothing is taken and the shortfall is shown instead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Guild.Trade
{
    /// <summary>
    /// Non-spell healing economy. One priced service, one visible message, no hidden timer or control.
    /// </summary>
    internal static class GuildHealerService
    {
        internal const int Cost = 25;
        private const float Range = 15f;
        /// <summary>
        /// Buffer shared across calls and cleared before each range query.
        /// </summary>
        private static readonly List<Character> Nearby = new(32);

        /// <summary>
        /// Returns false only when the player is missing or dead, or when no inventory or coin name
        /// is found. A shortfall still returns true after its message, so the result does not
        /// separate a refused sale from a heal.
        /// </summary>
        internal static bool Heal(Player player)
        {
            if (player == null || player.IsDead()) return false;

            var inventory = player.GetInventory();
            // Any missing link in this chain leaves coin null, which ends the call.
            var coin = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (inventory == null || string.IsNullOrEmpty(coin)) return false;

            int carried = inventory.CountItems(coin);
            // Carrying 20 shows a message that 25 are needed while 20 are carried, and no coins
            // are removed.
            if (carried < Cost)
            {
                player.Message(MessageHud.MessageType.Center, GuildTradeText.NotEnoughCoins(Cost, carried));
                return true;
            }

            inventory.RemoveItem(coin, Cost);
            player.Heal(player.GetMaxHealth(), true);
            player.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            player.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);

            Nearby.Clear();
            Character.GetCharactersInRange(player.transform.position, Range, Nearby);
            for (int index = 0; index < Nearby.Count; index++)
            {
                var companion = Nearby[index];
                // The player was already healed above. Dead and untamed characters are passed
                // over.
                if (companion == null || companion == player || companion.IsDead() || !companion.IsTamed()) continue;
                companion.Heal(companion.GetMaxHealth(), true);
                companion.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                companion.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            }

            player.Message(MessageHud.MessageType.Center, GuildTradeText.Healed(Cost));
            return true;
        }
    }
}
