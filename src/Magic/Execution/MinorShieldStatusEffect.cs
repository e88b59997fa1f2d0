/*
 * Holds a damage-absorbing shield with a capacity that drains as hits are absorbed. The capacity
 * arrives through SetLevel's skill level and is remembered as the initial value. A capacity bar
 * view is bound on Setup and released on Stop. Absorb uses MagicBarrierRules for the amount taken
 * off, scales every damage type of the hit by the part left over, and ends the effect when the
 * capacity reaches zero.
 */
namespace PRIRONOR.Magic.Execution
{
    internal sealed class MinorShieldStatusEffect : StatusEffect
    {
        internal const string EffectName = "MT_Magic_MinorShield";
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);

        private float _remainingCapacity;
        private ShieldCapacityBarView _capacityBar;
        private Vfx.BarrierIconText _iconText;

        internal float RemainingCapacity => _remainingCapacity;
        internal float InitialCapacity { get; private set; }

        public override void Setup(Character character)
        {
            base.Setup(character);
            _capacityBar = ShieldCapacityBarView.Attach(character);
            if (_capacityBar != null) _capacityBar.Bind(this);
        }

        public override void Stop()
        {
            if (_capacityBar != null) _capacityBar.Release(this);
            _capacityBar = null;
            base.Stop();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Non-positive, NaN or infinite values give zero capacity, which makes Absorb do
            // nothing.
            _remainingCapacity = skillLevel > 0f && !float.IsNaN(skillLevel) && !float.IsInfinity(skillLevel)
                ? skillLevel : 0f;
            InitialCapacity = _remainingCapacity;
        }

        internal void Absorb(HitData hit)
        {
            // Absorb is called from outside with the hit before the damage is applied.
            if (hit == null || _remainingCapacity <= 0f) return;
            float damage = hit.GetTotalDamage();
            float absorbed = Magic.Definitions.MagicBarrierRules.CalculateAbsorbedDamage(_remainingCapacity, damage);
            if (absorbed <= 0f) return;
            _remainingCapacity = Magic.Definitions.MagicBarrierRules.CalculateRemainingCapacity(_remainingCapacity, absorbed);
            // All damage types are scaled by one factor. For example, absorbing 30 of 100 leaves a
            // factor of 0.7.
            hit.m_damage.Modify(UnityEngine.Mathf.Clamp01((damage - absorbed) / damage));
            // Pushing elapsed time past the ttl ends the shield as soon as its capacity is gone.
            if (_remainingCapacity <= 0f) m_time = m_ttl + 1f;
        }

        public override string GetIconText()
        {
            return _iconText.Get(_remainingCapacity, m_ttl - m_time);
        }
    }
}
