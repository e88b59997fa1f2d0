/*
 * Builds the melee tuning for companions. Dodge and block values are constants shared by every
 * companion, combo length and secondary-attack chance grow with rank, and retreat thresholds,
 * projectile dodge and safe distance come from CompanionSurvivalRules by rank and role.
 */
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Runtime
{
    internal static class CompanionCombatTuning
    {
        internal const float DodgeChance = 0.3f;
        internal const float DodgeCooldown = 4f;
        internal const float DodgeSeconds = 0.65f;
        internal const float DodgeDistance = 2.5f;
        internal const bool DodgeCanJump = true;
        internal const float BlockRange = 4.2f;
        internal const float BlockMinFacing = 0.45f;
        internal const float BlockChanceShield = 0.65f;
        internal const float BlockChanceWeapon = 0.5f;
        /// <summary>
        /// A block is held for as long as a dodge lasts.
        /// </summary>
        internal const float BlockHoldSeconds = DodgeSeconds;
        internal const float BlockCooldown = 2.8f;

        /// <summary>
        /// Rank 1 or lower chains 2 hits; every higher rank chains 3.
        /// </summary>
        internal static int ComboHits(int rank)
            => rank <= 1 ? 2 : 3;

        /// <summary>
        /// Zero below rank 4, and 0.35 from rank 4 on.
        /// </summary>
        internal static float ComboSecondaryChance(int rank)
            => rank < 4 ? 0f : 0.35f;

        /// <summary>
        /// Reach defaults to 2 and jumping to DodgeCanJump. The retreat timing, distance and hop
        /// values are the same for every rank and role.
        /// </summary>
        internal static NpcMeleeTuning Tuning(int rank, int role, float reach = 2f,
            bool canJump = DodgeCanJump)
        {
            return new NpcMeleeTuning
            {
                DodgeChance = DodgeChance,
                DodgeCooldown = DodgeCooldown,
                DodgeSeconds = DodgeSeconds,
                DodgeDistance = DodgeDistance,
                DodgeBackstep = true,
                BlockRange = BlockRange,
                BlockMinFacing = BlockMinFacing,
                BlockChanceShield = BlockChanceShield,
                BlockChanceWeapon = BlockChanceWeapon,
                BlockHoldSeconds = BlockHoldSeconds,
                BlockCooldown = BlockCooldown,
                ComboMaxHits = ComboHits(rank),
                ComboSecondaryChance = ComboSecondaryChance(rank),
                PursuitReach = reach,
                PursuitCanJump = canJump,
                RetreatAt = CompanionSurvivalRules.RetreatAt(rank, role),
                ReturnAt = CompanionSurvivalRules.ReturnAt(rank, role),
                RetreatSeconds = 6f,
                RetreatCooldown = 18f,
                RetreatDistance = 12f,
                ProjectileDodgeChance = CompanionSurvivalRules.Dodge(rank, role),
                ProjectileDodgeCooldown = CompanionSurvivalRules.DodgeCooldown(rank),
                HopSpeed = 5.5f,
                HopUp = 3.5f,
                SafeDistance = CompanionSurvivalRules.SafeDistance(rank, role),
                BackOffSeconds = 0.7f,
                BackOffCooldown = DodgeDistance
            };
        }
    }
}
