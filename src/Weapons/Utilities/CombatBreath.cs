using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal static class CombatBreathRules
    {
        internal const string AbilityId = "util_breath";
        internal const int RequiredRank = 1;
        internal const float Mana = 20f;
        internal const double Cooldown = 30d;
        internal const float Interval = 3f;

        /// <summary>
        /// Rank is clamped to 0..7: 6 breaths at rank 0, one more every two ranks, 9 at rank 7.
        /// </summary>
        internal static int Pulses(int rank) => 6 + Mathf.Clamp(rank, 0, 7) / 2;
        /// <summary>
        /// Stamina given back by each breath: 5 at rank 0, 2 more per rank, 19 at rank 7.
        /// </summary>
        internal static float StaminaPerPulse(int rank) => 5f + 2f * Mathf.Clamp(rank, 0, 7);
        internal static float Duration(int rank) => Pulses(rank) * Interval;
    }

    /// <summary>
    /// Spends Eitr to take a measured breath: stamina comes back in pulses while the effect lasts.
    /// Usable with any weapon.
    /// </summary>
    internal sealed class CombatBreath : UtilityAbility
    {
        internal CombatBreath() : base(CombatBreathRules.AbilityId, SwordStyle.Water,
            CombatBreathRules.RequiredRank, 0f, CombatBreathRules.Cooldown) { }
        internal override float Mana { get { return CombatBreathRules.Mana; } }
        internal override bool CanApply(SwordPlayerSession session)
        {
            return ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(BreathEffect.Hash) != null;
        }
        internal override void Apply(SwordPlayerSession session)
        {
            var breath = session.Player.GetSEMan().AddStatusEffect(BreathEffect.Hash, true) as BreathEffect;
            if (breath != null) breath.Begin(session.Progress.RankFor(SwordStyle.Water));
        }
    }

    internal sealed class BreathEffect : StatusEffect
    {
        internal const string EffectName = "PRIRONOR.Sword.CombatBreath";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        private float _perBreath;
        private float _nextBreath;

        internal int BreathsTotal { get; private set; }
        internal int BreathsLeft { get; private set; }
        internal float NextBreathIn => BreathsLeft > 0 ? Mathf.Max(0f, _nextBreath - m_time) : 0f;

        internal void Begin(int rank)
        {
            BreathsTotal = BreathsLeft = CombatBreathRules.Pulses(rank);
            _perBreath = CombatBreathRules.StaminaPerPulse(rank);
            m_ttl = CombatBreathRules.Duration(rank);
            m_time = 0f;
            _nextBreath = CombatBreathRules.Interval;
            BreathVisual.Attach(m_character, m_ttl);
            MartialAuraRpc.Send(m_character, "breath", m_ttl);
        }

        public override void Stop()
        {
            base.Stop();
            BreathVisual.Detach(m_character);
            MartialAuraRpc.Send(m_character, "breath", 0f);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Each breath falls due every interval; a long frame can settle several at once.
            while (BreathsLeft > 0 && m_time >= _nextBreath)
            {
                BreathsLeft--;
                _nextBreath += CombatBreathRules.Interval;
                if (m_character is Player player && player.IsOwner()) player.AddStamina(_perBreath);
            }
        }
    }

    /// <summary>
    /// Fury: the wielder deals 30% more and takes 20% less damage, and swings faster while it
    /// lasts.
    /// </summary>
    internal sealed class Berserker : UtilityAbility
    {
        internal const string AbilityId = "util_berserk";
        internal Berserker() : base(AbilityId, SwordStyle.North, UtilityRules.BerserkRank,
            UtilityRules.BerserkStamina, UtilityRules.BerserkCooldown) { }
        internal override bool CanApply(SwordPlayerSession session)
        {
            return ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(BerserkerEffect.Hash) != null;
        }
        internal override void Apply(SwordPlayerSession session)
        {
            session.Player.GetSEMan().AddStatusEffect(BerserkerEffect.Hash, true);
        }
    }

    internal sealed class BerserkerEffect : StatusEffect
    {
        internal const string EffectName = "PRIRONOR.Sword.Berserker";
        internal static readonly int Hash = EffectName.GetStableHashCode();

        /// <summary>
        /// Each finished swing of a berserking wielder sends its aura burst.
        /// </summary>
        internal static void OnSwing(Player player)
        {
            if (player != null && player.GetSEMan()?.HaveStatusEffect(Hash) == true) MartialAuraRpc.Swing(player);
        }

        private MartialAuraVisual _visual;

        public override void Setup(Character character)
        {
            base.Setup(character);
            _visual = MartialAuraVisual.Attach(character, "berserk", m_ttl);
            MartialAuraRpc.Send(character, "berserk", m_ttl);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            if (hit == null || m_character == null || !m_character.IsOwner()) return;
            hit.m_damage.Modify(UtilityRules.BerserkIncoming);
        }

        public override void Stop()
        {
            MartialAuraRpc.Send(m_character, "berserk", 0f);
            if (_visual != null) UnityEngine.Object.Destroy(_visual);
            base.Stop();
        }
    }

    /// <summary>
    /// Times the flow posture; when it ends on its own the guard that started it is told, which
    /// starts the cooldown.
    /// </summary>
    internal sealed class FlowDurationEffect : StatusEffect
    {
        internal const string EffectName = "PRIRONOR.Weapons.FlowDuration";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        internal FlowGuard Owner;

        public override void Stop()
        {
            base.Stop();
            var owner = Owner;
            Owner = null;
            owner?.EndTimed(this);
        }
    }
}
