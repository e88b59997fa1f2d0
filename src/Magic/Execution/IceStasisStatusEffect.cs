/*
 * Freezes a character completely for a given time by forcing movement speed to zero and cancelling
 * every jump while the effect is active. Apply builds a fresh instance with the requested
 * remaining time and localized texts, adds it to the target's status effect manager, and then
 * destroys the temporary instance.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class IceStasisStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_IceStasis_v1";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        /// <summary>
        /// No registration is needed here, because the effect is built directly from a new instance
        /// each time and not looked up by hash.
        /// </summary>
        internal static void Apply(Character target, float remaining)
        {
            var effect = ScriptableObject.CreateInstance<IceStasisStatusEffect>();
            effect.name = EffectName;
            effect.m_ttl = remaining;
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_ice_stasis_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_ice_stasis_description");
            target.GetSEMan().AddStatusEffect(effect);
            Object.Destroy(effect);
        }
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // The base speed is ignored, so stacking with other slows still leaves zero.
            speed = 0f;
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump = Vector3.zero;
        }
    }
}
