using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    /// <summary>
    /// Instinctive reactions for wild monsters. Does not decide whether the
    /// creature should hunt, graze, fly away or patrol; that remains with its
    /// own AI and player-set Monsters menu policy.
    /// </summary>
    public struct SurvivalProfile
    {
        /// <summary>
        /// Survival tuning read by the instinct layer only; the creature's own AI still chooses
        /// what to do.
        /// </summary>
        public float ProjectileDodge;
        public bool CanHop;
        public float HopSpeed;
        /// <summary>
        /// Health level at which fleeing is considered.
        /// </summary>
        public float FleeHealth;
        public bool Reposition;
    }
}
