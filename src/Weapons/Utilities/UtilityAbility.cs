/*
 * Base type for utility abilities: it carries the id, style, required rank, stamina cost, optional
 * mana cost and cooldown that the runtime reads. It also holds a pure rule deciding whether a use
 * may start. Subclasses must implement Apply, while CanApply and Mana default to always allowed
 * and free.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal abstract class UtilityAbility
    {
        internal string Id { get; }
        internal SwordStyle Style { get; }
        internal int Rank { get; }
        internal float Stamina { get; }
        internal virtual float Mana { get { return 0f; } }
        internal double Cooldown { get; }
        protected UtilityAbility(string id, SwordStyle style, int rank, float stamina, double cooldown)
        {
            Id = id; Style = style; Rank = rank; Stamina = stamina; Cooldown = cooldown;
        }
        internal virtual bool CanApply(SwordPlayerSession session) { return true; }
        internal abstract void Apply(SwordPlayerSession session);
    }

    internal static class UtilityCooldownRules
    {
        /// <summary>
        /// Checks run in a fixed order: invalid input, rank, cooldown, stamina. A player below the
        /// required rank and on cooldown gets NotLearned. Stamina equal to the cost is enough: 25
        /// against 25 gives Started.
        /// </summary>
        internal static UtilityResult Evaluate(int rank, int requiredRank, float stamina,
            float cost, double now, double availableAt)
        {
            // Any negative, NaN or infinite value returns Unavailable before any other result is
            // considered.
            if (rank < 0 || requiredRank < 0 || cost < 0f || stamina < 0f ||
                float.IsNaN(stamina) || float.IsInfinity(stamina) ||
                float.IsNaN(cost) || float.IsInfinity(cost) ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0d ||
                double.IsNaN(availableAt) || double.IsInfinity(availableAt) ||
                availableAt < 0d)
                return UtilityResult.Unavailable;
            if (rank < requiredRank)
                return UtilityResult.NotLearned;
            if (now < availableAt)
                return UtilityResult.Cooldown;
            return stamina < cost
                ? UtilityResult.InsufficientStamina
                : UtilityResult.Started;
        }
    }
}
