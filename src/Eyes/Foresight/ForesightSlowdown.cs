/*
 * Briefly lowers a creature's Animator speed. Apply works only where the creature's ZNetView
 * reports ownership, reads the animator from ZSyncAnimation's private field, reuses or attaches
 * one component per creature and sets the speed. LateUpdate reasserts that speed each frame and
 * reverts after 3 s, or once the creature stops attacking after a 0.25 s grace.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Eyes.Foresight
{
    public sealed class ForesightSlowdown : MonoBehaviour
    {
        /// <summary>
        /// Harmony field reference to the non-public m_animator field of ZSyncAnimation.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");

        private Animator _animator;
        private Character _character;
        private float _slowFactor = 1f;
        private float _timeout;
        private float _started;

        public static void Apply(Character character, ZSyncAnimation syncAnimation, float slowFactor)
        {
            // Factors of 0.99 or more are ignored, because the change would hardly show.
            if (character == null || syncAnimation == null || slowFactor >= 0.99f)
            {
                return;
            }

            var net = character.GetComponent<ZNetView>();

            if (net == null || !net.IsOwner())
            {
                return;
            }

            var animator = AnimatorRef(syncAnimation);

            if (animator == null)
            {
                return;
            }

            // Applying again refreshes the factor and both timers on the same component rather
            // than stacking slowdowns.
            var component = character.GetComponent<ForesightSlowdown>();

            if (component == null)
            {
                component = character.gameObject.AddComponent<ForesightSlowdown>();
            }

            component._animator = animator;
            component._character = character;
            component._slowFactor = slowFactor;
            component._started = Time.time;
            component._timeout = Time.time + 3f;
            component.enabled = true;
            animator.speed = slowFactor;
        }

        private void LateUpdate()
        {
            if (_animator == null || _character == null ||
                Time.time > _timeout ||
                (Time.time - _started > 0.25f && !_character.InAttack()))
            {
                Revert();

                return;
            }

            // Writes only when something else has changed the speed since the last frame.
            if (!Mathf.Approximately(_animator.speed, _slowFactor))
            {
                _animator.speed = _slowFactor;
            }
        }

        private void Revert()
        {
            // Restores 1 only if the speed is still this component's factor, so a speed set by
            // other code in the meantime is kept.
            if (_animator != null && Mathf.Approximately(_animator.speed, _slowFactor))
            {
                _animator.speed = 1f;
            }

            // Disabling raises OnDisable, which calls Revert again; by then the speed is 1, so
            // that second call only sets enabled again.
            enabled = false;
        }

        private void OnDisable()
        {
            Revert();
        }

        private void OnDestroy()
        {
            Revert();
        }
    }
}
