/*
 * Provides a North-style utility whose status effect saves the owner from one killing blow. That
 * hit is scaled down to leave 1 health. Further hits are nulled for a rank-based invulnerable
 * window, the effect's remaining time is cut to that window, and a rank-based share of max health
 * is healed on the next update. Ranks come from the current plugin session, or 0 without one.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class LastBreath : UtilityAbility
    {
        internal const string AbilityId = "util_last_breath";
        internal LastBreath() : base(AbilityId, global::PRIRONOR.Weapons.Progression.SwordStyle.North, 4, 0f, 120d) { }
        internal override bool CanApply(SwordPlayerSession session)
        {
            // Allowed when ObjectDB is not yet available, or when the effect is registered in it.
            return ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(LastBreathEffect.Hash) != null;
        }
        internal override void Apply(SwordPlayerSession session)
        {
            session.Player.GetSEMan().AddStatusEffect(LastBreathEffect.Hash, true);
        }
    }

    internal sealed class LastBreathEffect : StatusEffect
    {
        internal const float DurationSeconds = 30f;
        internal const string EffectName = "PRIRONOR.Sword.LastBreath";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        private bool _rescued;
        private bool _healPending;
        private float _invulnerableUntil;

        internal static float HealFraction(int rank) => UtilityRules.LastBreathHeal(rank);
        internal static float InvulnerableSeconds(int rank) => UtilityRules.LastBreathInvulnerable(rank);

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Setup runs for each new application, so the rescue can happen once per application.
            _rescued = _healPending = false;
            _invulnerableUntil = 0f;
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Only the owning instance alters hits, so the rescue is decided in one place.
            if (hit == null || m_character == null || !m_character.IsOwner()) return;
            if (_rescued)
            {
                // Once the window has passed, hits go through unchanged and the effect no longer
                // protects.
                if (Time.time >= _invulnerableUntil) return;
                hit.m_damage = default(HitData.DamageTypes);
                hit.m_staggerMultiplier = 0f;
                hit.m_pushForce = 0f;
                return;
            }
            float total = hit.GetTotalDamage();
            // Hits that would not kill are untouched. For example, at health 40 a 100-damage hit
            // is scaled by 39/100 and deals 39, leaving 1.
            if (total <= 0f || total < m_character.GetHealth()) return;
            _rescued = true;
            hit.m_damage.Modify(Mathf.Max(0f, (m_character.GetHealth() - 1f) / total));
            _invulnerableUntil = Time.time + InvulnerableSeconds(MTSwordPlugin.Current?.Session?.Progress.Rank ?? 0);
            _healPending = true;
            // Raises the elapsed time so that at most the invulnerable duration remains before the
            // effect expires.
            m_time = Mathf.Max(m_time, m_ttl - InvulnerableSeconds(MTSwordPlugin.Current?.Session?.Progress.Rank ?? 0));
            MartialAuraRpc.Rescue(m_character, InvulnerableSeconds(MTSwordPlugin.Current?.Session?.Progress.Rank ?? 0));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (!_healPending || m_character == null || !m_character.IsOwner())
            {
                return;
            }
            // The flag is cleared before healing, so the heal lands exactly once, on the first
            // owner update after the rescue.
            _healPending = false;
            m_character.Heal(m_character.GetMaxHealth() * HealFraction(MTSwordPlugin.Current?.Session?.Progress.Rank ?? 0), true);
        }
    }
}
