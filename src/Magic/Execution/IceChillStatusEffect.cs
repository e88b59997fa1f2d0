/*
 * Defines a frost slow status effect and its shared state. Setup derives the slow from the
 * target's boss flag and frost resistance, and sets a duration that is halved for resistant
 * targets. SetAttacker can then replace that duration with a talent value when the attacker is a
 * player. Setup, ResetTime, SetAttacker and Stop each send the remaining time, or 0 when the
 * effect ends, through IceBodyState.Publish, but only on the owning client. Register must run once
 * before the effect can be looked up by hash. Restore re-adds the effect with a given remaining
 * time and skips the usual duration rules.
 */
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal class IceChillStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_IceChill_v1";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        private static readonly int WetHash = StringExtensionMethods.GetStableHashCode("Wet");
        private float _slow;
        private bool _restore;
        private static bool _registered;

        /// <summary>
        /// True only for Resistant and VeryResistant frost modifiers. Weak, normal and Immune
        /// targets all count as not resistant here, so their durations are not halved.
        /// </summary>
        internal static bool Resistant(Character target)
        {
            var modifier = target.GetDamageModifiers().GetModifier(HitData.DamageType.Frost);
            return modifier == HitData.DamageModifier.Resistant || modifier == HitData.DamageModifier.VeryResistant;
        }
        /// <summary>
        /// Rejects null, dead and frost-immune characters. ResetTime also uses this to end an
        /// effect that is already running.
        /// </summary>
        public override bool CanAdd(Character character)
        {
            return character != null && !character.IsDead() && character.GetDamageModifiers().GetModifier(HitData.DamageType.Frost) != HitData.DamageModifier.Immune;
        }
        /// <summary>
        /// Only hits tagged with the chill hash or any ice lance rank hash, and carrying positive
        /// frost damage, add the "Wet" effect with its timer reset. Other hits are left alone.
        /// </summary>
        internal static void PreserveWaterHit(Character target, HitData hit)
        {
            if (hit.m_statusEffectHash != Hash && !IceLanceStatusEffect.IsHash(hit.m_statusEffectHash))
                return;
            if (hit.m_damage.m_frost <= 0f)
                return;
            target.GetSEMan().AddStatusEffect(WetHash, true);
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // The resistance check is computed once and used for both the slow amount and the
            // duration.
            bool resistant = Resistant(character);
            _slow = IceImpactRules.Slow(character.IsBoss(), resistant);
            // A restored effect keeps the remaining time that Restore put in m_ttl. Otherwise the
            // base is 4 seconds, or 2 seconds for a resistant target.
            if (!_restore)
                m_ttl = 4f * (resistant ? 0.5f : 1f);
            Publish();
        }

        public override void ResetTime()
        {
            // If the character can no longer take the effect, for example because it died, elapsed
            // time jumps to the full duration so the effect ends. The owner publishes 0 instead of
            // extending the timer.
            if (m_character != null && !CanAdd(m_character))
            {
                m_time = m_ttl;
                if (m_character.IsOwner()) IceBodyState.Publish(m_character, false, 0f);
                return;
            }
            base.ResetTime();
            Publish();
        }

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            // Only a player attacker on a fresh application overrides the duration. For example, a
            // talent value of 6 on a resistant target gives 3 seconds.
            if (!_restore && m_character != null && CanAdd(m_character) && attacker is Player player)
            {
                m_ttl = Magic.Talents.MagicTalentEffects.WaterSlowSeconds(player) * (Resistant(m_character) ? 0.5f : 1f);
                Publish();
            }
        }

        private void Publish()
        {
            // Non-owners never write, so each character has a single writer.
            if (m_character != null && m_character.IsOwner()) IceBodyState.Publish(m_character, false, m_ttl);
        }

        public override void Stop()
        {
            if (m_character != null && m_character.IsOwner()) IceBodyState.Publish(m_character, false, 0f);
            base.Stop();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // A _slow of 0.3 turns a speed of 5 into 3.5.
            speed *= 1f - _slow;
        }

        internal static void Restore(Character target, float remaining)
        {
            var effect = ScriptableObject.CreateInstance<IceChillStatusEffect>();
            effect.name = EffectName;
            effect.m_ttl = remaining;
            // The flag makes Setup and SetAttacker keep the given remaining time. The temporary
            // instance is destroyed once it has been added.
            effect._restore = true;
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_ice_chill_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_ice_chill_description");
            target.GetSEMan().AddStatusEffect(effect);
            Object.Destroy(effect);
        }

        internal static void Register()
        {
            // Guard against double registration and against running before Jotunn's item manager
            // exists.
            if (_registered || Jotunn.Managers.ItemManager.Instance == null) return;
            var effect = ScriptableObject.CreateInstance<IceChillStatusEffect>();
            effect.name = EffectName;
            effect.m_ttl = 4f;
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_ice_chill_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_ice_chill_description");
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect));
            _registered = true;
        }
    }
}
