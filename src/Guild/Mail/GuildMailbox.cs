/*
 * Mailbox piece that opens the guild mail window on use and shows a count of pending mail on
 * hover. Interact checks that the local, living player is in range, then hands off to
 * MTGuildPlugin.OpenMailbox or shows a notice.
 */
using System;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.Mail
{
    public sealed class GuildMailbox : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabName = "MT_BuzonGremio";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            // 36 is a squared distance, limiting use to 6 units.
            if ((player.transform.position - base.transform.position).sqrMagnitude > 36f) return false;

            MTGuildPlugin plugin = MTGuildPlugin.Current;
            if (plugin != null && plugin.OpenMailbox(player, transform)) return true;

            // The method still returns true after showing this notice.
            player.Message(MessageHud.MessageType.Center, Tr.Get("guild_mailbox_unavailable"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            int unread = GuildMailService.GetUnreadCount(Player.m_localPlayer);
            string text = Tr.Get("guild_mailbox_name");
            if (unread > 0)
                text += " <color=#FFB347>(" + Tr.Get("guild_mail_new_count").Replace("{0}", unread.ToString()) + ")</color>";
            return text + "\n" + Tr.Get("guild_mailbox_action");
        }

        public string GetHoverName() { return Tr.Get("guild_mailbox_name"); }
        public float GetHoverOffset() { return 1.2f; }
    }
}
