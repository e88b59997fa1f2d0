using PRIRONOR.Companions.Hiring;
using PRIRONOR.Companions.Runtime;
using UnityEngine;

namespace PRIRONOR.Companions.UI
{
    /// <summary>
    /// Game interaction on the body: E (not hold, not alt) by the local living player opens the companion window,
    /// so a closed window never leaves a dead NPC.
    /// </summary>
    internal sealed class CompanionInteraction : MonoBehaviour, Interactable
    {
        private CompanionNpc _npc;

        private void Awake() => _npc = GetComponent<CompanionNpc>();

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local, living player counts; remote or dead players get
            // false so the game tries nothing else.
            if (hold || alt || !(user is Player p) || p != Player.m_localPlayer || p.IsDead()) return false;
            // A dead, hostile or bodiless NPC, or no window instance, refuses the interaction.
            if (_npc == null || _npc.Body == null || _npc.Body.IsDead() || _npc.Hostile || CompanionWindow.Instance == null) return false;
            return CompanionWindow.Instance.Open(_npc, p);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
