/*
 * Defines two status effects used by club attacks. Shattered multiplies the blunt, slash and
 * pierce damage a character takes by 1.2. Dazed slows movement by the same factor everywhere but
 * cuts the character's outgoing damage only on its owner, using 0.7, or 0.9 for bosses.
 */
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    // Shattered targets take extra blunt, slash and pierce damage while the
    // effect lasts; the multiplier is applied on the target's owner.
    internal sealed class ClubShatteredEffect : StatusEffect
    {
        internal const string Name = "PRIRONOR.Weapons.Shattered";
        /// <summary>
        /// A stable hash of the name, so every client computes the same id.
        /// </summary>
        internal static readonly int Hash = Name.GetStableHashCode();
        internal const float Seconds = 6f;
        internal const float Bonus = 1.20f;

        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Clients that do not own the target leave the hit unchanged.
            if (m_character == null || !m_character.IsOwner() || hit == null)
            {
                return;
            }
            // 50 blunt becomes 60. Damage types other than these three are not raised.
            hit.m_damage.m_blunt *= Bonus;
            hit.m_damage.m_slash *= Bonus;
            hit.m_damage.m_pierce *= Bonus;
        }
    }

    // Dazed reduces both movement speed and outgoing damage; bosses are
    // affected less.
    internal sealed class ClubDazedEffect : StatusEffect
    {
        internal const string Name = "PRIRONOR.Weapons.Dazed";
        internal static readonly int Hash = Name.GetStableHashCode();
        internal const float Seconds = 4f;
        internal const float Factor = 0.70f;
        internal const float BossFactor = 0.90f;

        /// <summary>
        /// Read on every call, so a boss uses 0.9 and anything else 0.7.
        /// </summary>
        private float Scale { get { return m_character != null && m_character.IsBoss() ? BossFactor : Factor; } }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Unlike the attack penalty, this runs without an ownership check.
            speed *= Scale;
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (m_character != null && m_character.IsOwner() && hitData != null)
            {
                // Scales every damage type in the hit, so 100 becomes 70, or 90 for a boss.
                hitData.m_damage.Modify(Scale);
            }
        }
    }
}
