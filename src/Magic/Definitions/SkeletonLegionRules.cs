/*
 * Sets the skeleton summon's limits of four alive and 90 seconds. Stars and level come from rank,
 * and a random roll chooses between archer and swordsman.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    public static class SkeletonLegionRules
    {
        public const string SpellId = "invocar_esqueletos", Prefab = "Skeleton";
        public const int Limit = 4, SwordsmanClass = 1, ArcherClass = 2, MaxStars = 5;
        public const float Seconds = 90f, ArcherChance = .3f;
        /// <summary>
        /// Rank 1 or below gives 0 stars and level 1. Rank 6 and above gives the maximum of 5 stars
        /// and level 6.
        /// </summary>
        public static int Stars(int rank) { return Math.Max(0, Math.Min(MaxStars, rank - 1)); }
        public static int Level(int rank) { return Stars(rank)+1; }
        /// <summary>
        /// A roll below 0.3 gives an archer, so a uniform roll in 0..1 yields archers about 30% of
        /// the time.
        /// </summary>
        public static int ClassFor(float roll) { return roll < ArcherChance ? ArcherClass : SwordsmanClass; }
        /// <summary>
        /// Negative counts are rejected, and a fifth skeleton is refused while four are alive.
        /// </summary>
        public static bool CanSummon(int alive) { return alive >= 0 && alive < Limit; }
    }
}
