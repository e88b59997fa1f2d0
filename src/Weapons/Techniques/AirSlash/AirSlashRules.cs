using System;

namespace PRIRONOR.Weapons.Techniques.AirSlash
{
    /// <summary>
    /// The wave keeps travelling after damage until it impacts terrain or
    /// reaches the limit, so one target never stops a long shot.
    /// </summary>
    internal static class AirSlashRules
    {
        internal const float Stamina = 16f;
        internal const float Speed = 24f;
        internal const float Width = 1.6f;
        internal const float Delay = 0.14f;
        internal const double Cooldown = 5d;

        /// <summary>
        /// Rank is clamped to 1..6 and each rank adds 2 m; rank 1 gives 14 and rank 6 gives 24.
        /// </summary>
        internal static float Range(int rank)
        {
            return 14f + 2f * (Math.Max(1, Math.Min(6, rank)) - 1);
        }

        /// <summary>
        /// Example: rank 3 with skill 0.5 gives 0.55 × 1.2 × 1.24 × 0.8 ≈ 0.655. A NaN or infinite
        /// skill counts as 0, so the result is never below 0.6 of the rank part.
        /// </summary>
        internal static float Power(int rank, float skill)
        {
            // The multiplier grows with rank and sword skill.
            return 0.55f * (1f + 0.1f * (Math.Max(1, Math.Min(6, rank)) - 1))
                * (1f + 0.08f * Math.Max(0, Math.Min(6, rank)))
                * (0.6f + 0.4f * (float.IsNaN(skill) || float.IsInfinity(skill)
                    ? 0f : Math.Max(0f, Math.Min(1f, skill))));
        }

        /// <summary>
        /// Distance for one physics step, capped at what remains. NaN, infinite or non-positive
        /// inputs give 0, and the caller treats 0 as the end of flight.
        /// </summary>
        internal static float Step(float remaining, float dt)
        {
            if (!(remaining > 0f) || float.IsInfinity(remaining) || float.IsNaN(remaining)
                || !(dt > 0f) || float.IsInfinity(dt) || float.IsNaN(dt))
            {
                return 0f;
            }

            return Math.Max(0f, Math.Min(remaining, Speed * dt));
        }
    }

}
