/*
 * Two status effects that slow the character they are applied to, less so on bosses.
 * HuntingPinEffect scales speed to 60% (90% on bosses). TrippedEffect scales speed to 25% (80% on
 * bosses) and also halves the jump of non-bosses.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Tactical
{
    internal sealed class HuntingPinEffect : StatusEffect
    {
        internal const string Name = "PRIRONOR.Weapons.HuntingPin";

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= character != null && character.IsBoss() ? 0.9f : 0.6f;
        }
    }

    internal sealed class TrippedEffect : StatusEffect
    {
        internal const string Name = "PRIRONOR.Weapons.Tripped";

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= character != null && character.IsBoss() ? 0.8f : 0.25f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            // Uses the effect's own m_character, because this override gets no character argument.
            if (m_character != null && !m_character.IsBoss())
            {
                jump *= 0.5f;
            }
        }
    }
}
