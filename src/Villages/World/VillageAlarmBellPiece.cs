/*
 * An interactable bell piece that the local player can ring. Ringing plays a borrowed vanilla
 * sound effect and tells every living villager brain within 50 units to seek shelter. A
 * per-instance timestamp enforces a 15-second cooldown between rings.
 */
using UnityEngine;
using PRIRONOR.Villages.Localization;
using PRIRONOR.Villages.Villagers;

namespace PRIRONOR.Villages.World
{
    internal sealed class VillageAlarmBellPiece : MonoBehaviour, Interactable, Hoverable
    {
        private const float CooldownSeconds = 15f;
        private const float AlertRadius = 50f;

        /// <summary>
        /// Starts far in the past so the cooldown does not block the first ring.
        /// </summary>
        private float _lastRungTime = -100f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local player rings the bell; hold, alternate use,
            // non-player users and remote players all get false.
            if (hold || alt || !(user is Player player) || player != Player.m_localPlayer)
                return false;
            // Example: rung at 30 s and pressed again at 40 s gives 10 < 15, so the player sees
            // the cooldown message and nothing rings.
            if (Time.time - _lastRungTime < CooldownSeconds)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("bell_cooldown"));
                return false;
            }
            _lastRungTime = Time.time;
            RingBell(player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            var text = "[<color=yellow><b>$KEY_Use</b></color>] " + Tr.Get("bell_hover");
            // $KEY_Use is a localization token, resolved only when the game's Localization
            // instance exists; otherwise the raw text is returned.
            return global::Localization.instance == null
                ? text
                : global::Localization.instance.Localize(text);
        }

        public string GetHoverName() => Tr.Get("bell_name");
        public float GetHoverOffset() => 1.5f;

        private void RingBell(Player player)
        {
            PlayBellSound();
            player.Message(MessageHud.MessageType.Center, Tr.Get("bell_rung"));
            var center = transform.position;
            var brains = VillagerBrain.Active;
            for (var i = 0; i < brains.Count; i++)
            {
                var brain = brains[i];
                if (brain == null || brain.Body == null || brain.Body.IsDead()) continue;
                // Compares squared 3D distance with 50 squared, 2500, which avoids a square root.
                if ((brain.transform.position - center).sqrMagnitude <= AlertRadius * AlertRadius)
                    brain.AlertShelter();
            }
        }

        private void PlayBellSound()
        {
            if (ZNetScene.instance == null) return;
            // Falls back to a second effect prefab if the first is missing; with neither present
            // the bell is silent but still alerts villagers.
            var prefab = ZNetScene.instance.GetPrefab("sfx_shield_blocked")
                ?? ZNetScene.instance.GetPrefab("sfx_sledge_hit");
            if (prefab != null)
                Instantiate(prefab, transform.position, Quaternion.identity);
        }
    }
}
