/*
 * Reduces incoming physical damage while active. Each hit draws up to 80% of its blunt, slash and
 * pierce damage from a capacity pool. Hits also pulse the visuals and stagger the attacker, with a
 * cooldown between staggers. When the pool is empty the skin breaks and the effect ends. The
 * owning client shows the stone visual on Setup and on ConfigureDuration, and hides it on Stop.
 */
namespace PRIRONOR.Magic.Execution
{
    internal sealed class StoneSkinStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_StoneSkin";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        /// <summary>
        /// 300 is the default pool, and also the fallback when SetLevel gets an invalid value.
        /// </summary>
        private float _capacity = 300f;
        private Vfx.BarrierIconText _iconText;
        private float _nextStaggerTime;

        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character.IsOwner()) PRIRONOR.Magic.Execution.Vfx.StoneSkinVisual.Show(character, m_ttl);
        }

        internal void ConfigureDuration(float duration)
        {
            // Resets the length after the effect is added and reshows the visual with the new
            // duration.
            m_ttl = duration;
            if (m_character != null && m_character.IsOwner())
                PRIRONOR.Magic.Execution.Vfx.StoneSkinVisual.Show(m_character, duration);
        }

        public override void Stop()
        {
            if (m_character != null && m_character.IsOwner()) PRIRONOR.Magic.Execution.Vfx.StoneSkinVisual.Hide(m_character);
            base.Stop();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            _capacity = skillLevel > 0f && !float.IsNaN(skillLevel) && !float.IsInfinity(skillLevel) ? skillLevel : 300f;
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null || _capacity <= 0f) return;
            // Only physical damage counts. Elemental parts of the hit are never reduced.
            float damage = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (damage <= 0f) return;

            // With capacity 300 and 100 damage, 80 is absorbed, 220 remains and the scale is 0.2.
            // With capacity 50, only 50 is absorbed and the scale is 0.5.
            float absorbed = UnityEngine.Mathf.Min(_capacity, damage * 0.8f);
            _capacity -= absorbed;
            float scale = UnityEngine.Mathf.Clamp01((damage - absorbed) / damage);
            hit.m_damage.m_blunt *= scale;
            hit.m_damage.m_slash *= scale;
            hit.m_damage.m_pierce *= scale;
            if (m_character != null)
            {
                PRIRONOR.Magic.Execution.Vfx.StoneSkinVisual.PulseHit(m_character);
                PRIRONOR.Magic.Execution.Vfx.MagicParticles.Earth(m_character.GetCenterPoint(), 0.8f, 0.6f);
                PRIRONOR.Magic.Execution.Vfx.MagicFx.Visual("vfx_RockHit", m_character.GetCenterPoint(), 0.8f);
            }

            if (attacker != null && UnityEngine.Time.time >= _nextStaggerTime)
            {
                // Staggers are limited to one every 1.5 seconds per effect instance, however many
                // attackers hit it.
                _nextStaggerTime = UnityEngine.Time.time + 1.5f;
                attacker.Stagger((attacker.transform.position - m_character.transform.position).normalized);
            }

            if (_capacity <= 0f)
            {
                if (m_character != null && m_character.IsOwner()) PRIRONOR.Magic.Execution.Vfx.StoneSkinVisual.Break(m_character);
                // Pushing elapsed time past the ttl ends the effect right after the break visual.
                m_time = m_ttl + 1f;
            }
        }

        public override string GetIconText()
        {
            return _iconText.Get(_capacity, m_ttl - m_time);
        }
    }
}
