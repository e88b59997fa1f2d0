/*
 * Adds one lifetime component per character that calls CharacterMagicVisuals.Cleanup when the
 * character's death event fires or the component is disabled, and unsubscribes from the death
 * event when destroyed.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Cleans up a character's magic visuals when it dies or is disabled.</summary>
    internal sealed class CharacterMagicVisualLifetime : MonoBehaviour
    {
        private Character _character;

        internal static void Bind(Character character)
        {
            // Returns early on null or an existing component, so repeated Bind calls never stack
            // duplicate death handlers.
            if (character == null || character.GetComponent<CharacterMagicVisualLifetime>() != null) return;
            CharacterMagicVisualLifetime life = character.gameObject.AddComponent<CharacterMagicVisualLifetime>();
            life._character = character;
            character.m_onDeath += life.OnDeath;
        }

        private void OnDeath() { CharacterMagicVisuals.Cleanup(_character); }
        private void OnDisable() { OnDeath(); }
        private void OnDestroy() { if (_character != null) _character.m_onDeath -= OnDeath; }
    }
}
