/*
 * Makes the mission board usable. A use by the living local player, other than a held press, asks
 * the running plugin to open the board at this transform. A localised message appears when that
 * fails or no plugin exists.
 */
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    internal sealed class GuildMissionBoard : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            if (hold || player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            var plugin = MTGuildPlugin.Current;
            if (plugin != null && plugin.OpenMissionBoard(player, transform)) return true;
            // Still returns true, so the press counts as handled even when only the message
            // appears.
            player.Message(MessageHud.MessageType.Center, Tr.Get("guild_board_unavailable"));
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverText() { return Tr.Get("guild_board_name") + "\n" + Tr.Get("guild_board_action"); }
        public string GetHoverName() { return Tr.Get("guild_board_name"); }
        public float GetHoverOffset() { return 1.2f; }
    }
}
