/*
 * Slows a character's movement by a fraction for a set time. Apply packs both values into the
 * generic level arguments of SEMan.AddStatusEffect: the duration in milliseconds as the item level
 * and the fraction as the skill level. SetLevel then reads them back. Register must run first so
 * that the hash resolves to this effect.
 */
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class MagicSlowStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_Slow";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        private float _slow;
        private static bool _registered;
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // The clamp keeps speed non-negative. A fraction of 1.4 becomes 1 and stops the target
            // fully.
            _slow = Mathf.Clamp01(skillLevel);
            // For example, Apply with 2.5 seconds passes 2500, which becomes a 2.5 second ttl. A
            // level of 0 or less falls back to 4 seconds.
            m_ttl = itemLevel > 0 ? itemLevel / 1000f : 4f;
        }
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= 1f - _slow;
        }

        internal static void Register()
        {
            if (_registered || ItemManager.Instance == null) return;
            var effect = ScriptableObject.CreateInstance<MagicSlowStatusEffect>();
            effect.name = EffectName;
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_slow_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_slow_description");
            effect.m_ttl = 4f;
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect));
            _registered = true;
        }
        internal static void Apply(Character target, float fraction, float duration = 4f)
        {
            if (target == null || target.IsDead()) return;
            var manager = target.GetSEMan();
            // Rounding to whole milliseconds loses only sub-millisecond precision. The reset flag
            // restarts an existing slow with the new values.
            if (manager != null) manager.AddStatusEffect(Hash, true, Mathf.RoundToInt(duration * 1000f), fraction);
        }
    }
}
