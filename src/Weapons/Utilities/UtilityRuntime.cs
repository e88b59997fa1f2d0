/*
 * Tracks one ability's cooldown and performs a use. It first requires a live, owned local player,
 * then applies the cooldown rules and the mana check, and lets the ability veto. Only then does it
 * start the cooldown, spend the resources and call Apply.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal sealed class UtilityRuntime
    {
        internal UtilityAbility Ability { get; }
        private double _availableAt;
        private bool _executing;
        internal UtilityRuntime(UtilityAbility ability) { Ability = ability; }
        /// <summary>
        /// True at start, since _availableAt begins at 0.
        /// </summary>
        internal bool CanExecute(double now) { return now >= _availableAt; }
        internal float RemainingCooldown(double now) { return (float)System.Math.Max(0d, _availableAt - now); }
        internal float TotalCooldown { get { return (float)Ability.Cooldown; } }
        internal UtilityResult Execute(SwordPlayerSession session, double now)
        {
            var player = session.Player;
            // _executing stops re-entrant Execute calls made from inside Apply.
            if (_executing || player == null || player != Player.m_localPlayer ||
                !player.IsOwner() || player.IsDead() || player.IsTeleporting() ||
                player.IsStaggering())
                return UtilityResult.Unavailable;

            // Despite the name, requiredRank holds the player's current rank in the ability's
            // style. It fills Evaluate's rank argument, while Ability.Rank is the requirement.
            var requiredRank = session.Progress.RankFor(Ability.Style);
            var result = UtilityCooldownRules.Evaluate(requiredRank, Ability.Rank,
                player.GetStamina(), Ability.Stamina, now, _availableAt);
            if (result != UtilityResult.Started)
                return result;
            // Mana is checked only after the shared rules pass, so a stamina shortage is reported
            // ahead of a mana shortage.
            if (Ability.Mana > 0f && player.GetEitr() < Ability.Mana)
                return UtilityResult.InsufficientMana;
            if (!Ability.CanApply(session))
                return UtilityResult.Unavailable;

            _executing = true;
            try
            {
                // The cooldown and costs are committed before Apply. If Apply throws, they remain
                // spent, and finally still clears _executing.
                _availableAt = now + Ability.Cooldown;
                if (Ability.Mana > 0f)
                    player.UseEitr(Ability.Mana);
                if (Ability.Stamina > 0f)
                    player.UseStamina(Ability.Stamina);
                Ability.Apply(session);
                return UtilityResult.Started;
            }
            finally { _executing = false; }
        }
    }
}
