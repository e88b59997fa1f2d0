/*
 * Outpost banner piece that reports its lifecycle and forwards player use. The static Started and
 * Broken events fire for every banner, on Start and when its WearNTear reports destruction, so one
 * subscriber sees all banners. Use is limited to the living local player within 8 m and is passed
 * to GuildCommerceApi.TryDispatch. When that declines or throws, a localised dispatch message is
 * shown instead.
 */
using System;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    public sealed class GuildOutpostBanner : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabId = "MT_Guild_Outpost_Banner_v2";
        public static event Action<GuildOutpostBanner> Started;
        public static event Action<GuildOutpostBanner> Broken;
        /// <summary>
        /// Cached so OnDestroy can unsubscribe from the same component Awake subscribed to.
        /// </summary>
        private WearNTear _wear;

        private void Awake()
        {
            _wear = GetComponent<WearNTear>();
            if (_wear != null)
                _wear.m_onDestroyed += OnBroken;
        }

        private void Start() { Started?.Invoke(this); }

        private void OnBroken() { Broken?.Invoke(this); }

        private void OnDestroy()
        {
            // Unsubscribing stops the destruction callback from reaching a banner that no longer
            // exists.
            if (_wear != null)
                _wear.m_onDestroyed -= OnBroken;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            if (hold || player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            // 64 is 8 squared, so uses from farther than 8 m are refused.
            if ((player.transform.position - transform.position).sqrMagnitude > 64f) return false;
            try { if (GuildCommerceApi.TryDispatch(player, this)) return true; }
            catch (Exception exception)
            {
                // Only the exception type is logged; the player still gets the fallback message
                // below.
                Debug.LogWarning("MT Guild banner dispatch failed: " + exception.GetType().Name);
            }
            player.Message(MessageHud.MessageType.Center, Tr.Get("guild_banner_dispatch"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverName() { return Tr.Get("guild_banner_name"); }
        public string GetHoverText() { return Tr.Get("guild_banner_name") + "\n" + Tr.Get("guild_banner_action"); }
        public float GetHoverOffset() { return 1.5f; }
    }
}
