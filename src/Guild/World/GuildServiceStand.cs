/*
 * Makes a placed object act as a guild service stand. It keeps every loaded stand in a static list
 * that raises Added and Removed events, opens the commerce screen for the local player on
 * interaction, and caches its hover text per language. The kind is set on the prefab through
 * Configure; because it is a serialized field, each spawned instance gets a copy.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    public sealed class GuildServiceStand : MonoBehaviour, Interactable, Hoverable
    {
        private const float InteractionRange = 8.0f;

        private static readonly List<GuildServiceStand> Stands = new List<GuildServiceStand>();
        public static IReadOnlyList<GuildServiceStand> LoadedStands { get; } = Stands.AsReadOnly();
        public static event Action<GuildServiceStand> Added;
        public static event Action<GuildServiceStand> Removed;

        [SerializeField]
        private GuildServiceKind _kind;
        private ZNetView _view;
        private bool _registered;
        private string _language;
        private string _hoverName;
        private string _hoverText;

        public GuildServiceKind Kind { get { return _kind; } }
        public ZNetView NetworkView { get { return _view; } }

        /// <summary>
        /// Clearing _language makes the next hover rebuild the cached text for the new kind.
        /// </summary>
        internal void Configure(GuildServiceKind kind)
        {
            _kind = kind;
            _language = null;
        }

        private void Awake() { _view = GetComponent<ZNetView>(); }
        private void Start() { RegisterLoaded(); }
        /// <summary>
        /// Both Start and OnEnable try to register, because the network view may not be valid yet
        /// at the first OnEnable. The _registered flag keeps a stand from being listed twice.
        /// </summary>
        private void OnEnable() { RegisterLoaded(); }

        private void RegisterLoaded()
        {
            if (_registered || _view == null || !_view.IsValid()) return;
            _registered = true;
            Stands.Add(this);
            Added?.Invoke(this);
        }

        private void OnDisable()
        {
            if (!_registered) return;
            _registered = false;
            Stands.Remove(this);
            Removed?.Invoke(this);
        }

        /// <summary>
        /// Unity calls OnDisable before OnDestroy, so the _registered guard turns this second call
        /// into a no-op and Removed fires only once.
        /// </summary>
        private void OnDestroy() { OnDisable(); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions are ignored; only a single press goes through.
            if (hold) return false;
            var player = user as Player;
            // Only a living local player within 8 units, compared as a squared distance up to 64,
            // can use a stand whose network view is valid.
            if (player == null || player != Player.m_localPlayer || player.IsDead() ||
                _view == null || !_view.IsValid() ||
                (player.transform.position - transform.position).sqrMagnitude >
                    InteractionRange * InteractionRange) return false;
            try
            {
                // alt is forwarded only for armory stands; for every other kind TryOpen receives
                // false.
                if (GuildCommerceApi.TryOpen(player, this, alt && _kind == GuildServiceKind.Armory))
                    return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("PRIRONOR Guild service failed: " + exception.GetType().Name);
            }
            // A false result and an exception both end here with the unavailable message. The
            // method still returns true, so the interaction counts as handled.
            player.Message(MessageHud.MessageType.Center,
                Tr.Get("guild_service_unavailable"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverName() { RefreshHover(); return _hoverName; }
        public string GetHoverText() { RefreshHover(); return _hoverText; }
        public float GetHoverOffset() { return 1.5f; }

        private void RefreshHover()
        {
            string language = global::Localization.instance != null
                ? global::Localization.instance.GetSelectedLanguage()
                : string.Empty;
            // The text is rebuilt only on first use or after the selected language changes. An
            // armory stand gets three lines: its name, the trade action and the heal action.
            if (_hoverText != null && language == _language) return;
            _language = language;
            _hoverName = Tr.Get(_kind == GuildServiceKind.Material
                ? "guild_material_stand_name"
                : _kind == GuildServiceKind.Armory
                    ? "guild_armory_stand_name"
                    : "guild_scroll_stand_name");
            _hoverText = _hoverName + "\n" + Tr.Get(
                _kind == GuildServiceKind.Scroll
                    ? "guild_scroll_stand_action"
                    : "guild_service_trade_action");
            if (_kind == GuildServiceKind.Armory)
                _hoverText += "\n" + Tr.Get("guild_armory_heal_action");
        }
    }
}
