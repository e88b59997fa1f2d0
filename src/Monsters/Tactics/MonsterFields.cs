/*
 * Wraps field accessors and method delegates taken from ValheimAi, so tactics code can read
 * monster AI, character and humanoid state and drive movement, facing and attack animations. The
 * movement and look calls forward straight to those delegates. TriggerAttackAnimation picks an
 * animator trigger from the held weapon, falls back to the first default item that has an attack,
 * and otherwise uses a generic trigger.
 */
using System;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    // Direct reads from Valheim's own AI, character and humanoid fields.
    internal static class MonsterFields
    {
        internal static readonly AccessTools.FieldRef<MonsterAI, Character> Target = ValheimAi.TargetCreature;
        internal static readonly AccessTools.FieldRef<MonsterAI, float> TimeSinceAttacking = ValheimAi.TimeSinceAttacking;
        internal static readonly AccessTools.FieldRef<Character, bool> Blocking = ValheimAi.Blocking;
        internal static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZAnim = ValheimAi.ZAnim;
        internal static readonly AccessTools.FieldRef<Humanoid, float> LastAttack = ValheimAi.TimeSinceLastAttack;
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = ValheimAi.LeftItem;
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToCall = ValheimAi.MoveTo;
        private static readonly Action<BaseAI, Vector3> LookAtCall = ValheimAi.LookAt;
        private static readonly Func<Humanoid, bool> HaveQueuedChainCall = ValheimAi.HaveQueuedChain;

        internal static bool MoveTo(BaseAI ai, float dt, Vector3 point, float distance, bool run)
        {
            return MoveToCall(ai, dt, point, distance, run);
        }

        internal static void LookAt(BaseAI ai, Vector3 point)
        {
            LookAtCall(ai, point);
        }

        internal static bool HaveQueuedChain(Humanoid humanoid)
        {
            // A null humanoid reports no queued chain and never reaches the delegate.
            return humanoid != null && HaveQueuedChainCall(humanoid);
        }

        internal static void TriggerAttackAnimation(Character character, Humanoid humanoid)
        {
            if (character == null) return;
            var anim = ZAnim(character);
            if (anim == null) return;

            string anim_name = null;
            var weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_attack != null
                && !string.IsNullOrEmpty(weapon.m_shared.m_attack.m_attackAnimation))
            {
                var attack = weapon.m_shared.m_attack;
                // Chained or randomised attacks name their animator triggers with a numeric
                // suffix, so the first of them, the name plus "0", is used; a single attack uses
                // the bare name.
                anim_name = attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations > 1
                    ? attack.m_attackAnimation + "0"
                    : attack.m_attackAnimation;
                // The weapon's start effect plays at the character and is parented to its
                // transform; the default-item branch plays none.
                weapon.m_shared.m_startEffect?.Create(
                    character.transform.position,
                    character.transform.rotation,
                    character.transform, 1f);
            }
            else if (humanoid != null && humanoid.m_defaultItems != null)
            {
                // Barehanded: borrow the first default item that has an attack animation.
                for (int i = 0; i < humanoid.m_defaultItems.Length; i++)
                {
                    var item = humanoid.m_defaultItems[i];
                    var attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                    var name = attack != null ? attack.m_attackAnimation : null;
                    if (!string.IsNullOrEmpty(name))
                    {
                        anim_name = attack.m_attackChainLevels > 1 || attack.m_attackRandomAnimations > 1
                            ? name + "0"
                            : name;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(anim_name))
            {
                // The chosen name is checked again against the animator: if only the "0" variant
                // exists as a trigger, that variant is used, so "swing" becomes "swing0"; if
                // neither exists, the name is set unchanged.
                if (!anim.HasParameter(anim_name, AnimatorControllerParameterType.Trigger)
                    && anim.HasParameter(anim_name + "0", AnimatorControllerParameterType.Trigger))
                {
                    anim_name += "0";
                }
                anim.SetTrigger(anim_name);
            }
            else
            {
                // With no weapon or default item that names an animation, the plain "attack"
                // trigger fires.
                anim.SetTrigger("attack");
            }
        }
    }
}
