/*
 * Holds Badigadi's fixed combat numbers and builds his melee tuning, switching block and combo
 * values when he is enraged.
 */
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// Badigadi's tuning: body, fist reach, rage threshold, blocking and combos.
    /// </summary>
    internal static class BadigadiRules
    {
        internal const float BaseHealth = 12000f;
        internal const float FistDamage = 110f;
        internal const float FistPush = 120f;
        internal const float Scale = 1.35f;
        internal const float Speed = 5f;
        internal const float RunSpeed = 9.5f;
        internal const int FistRank = 7;
        internal const float StrikeRange = 2.97f;
        internal const float StrikeHeight = 1.89f;
        internal const float AiRange = 2.37f;
        internal const float RageHealth = 0.5f;
        internal const float RageSpeed = 1.3f;
        internal const float RetargetSeconds = 3f;
        internal const float SpreadRange = 15f;
        internal const string RequiredBoss = "defeated_goblinking";
        internal const float EncounterChance = 0.002f;
        internal const float BlockRange = 4.86f;
        internal const float BlockMinFacing = 0.35f;
        internal const float BlockChance = 0.6f;
        internal const float RageBlockChance = 0.75f;
        internal const float BlockHoldSeconds = 0.7f;
        internal const float BlockCooldown = 2f;
        internal const float RageBlockCooldown = 1.4f;
        internal const float FistBlockPower = 60f;
        internal const int ComboHits = 3;
        internal const float ComboSecondaryChance = 0.5f;
        internal const float RageComboSecondaryChance = 0.75f;

        /// <summary>
        /// Enraged covers fractions above 0 up to 0.5: 6000 of 12000 gives 0.5 and is enraged, 6001
        /// is not, and 0 is not.
        /// </summary>
        internal static bool Enraged(float healthFraction) =>
            healthFraction > 0f && healthFraction <= RageHealth;

        internal static NpcMeleeTuning Tuning(bool enraged = false)
        {
            // Evasion is switched off by passing zeros; the tuning keeps AiRange as its range.
            NpcMeleeTuning tuning = NpcMeleeTuning.WithEvasion(0f, 0f, 0f, 0f, false, AiRange, true);
            tuning.BlockRange = BlockRange;
            tuning.BlockMinFacing = BlockMinFacing;
            // Enraged raises the weapon block chance from 0.6 to 0.75, lowers the block cooldown
            // from 2 to 1.4 s and raises the combo follow-up chance from 0.5 to 0.75; hold time
            // and the three-hit combo stay the same.
            tuning.BlockChanceWeapon = enraged ? RageBlockChance : BlockChance;
            tuning.BlockHoldSeconds = BlockHoldSeconds;
            tuning.BlockCooldown = enraged ? RageBlockCooldown : BlockCooldown;
            tuning.ComboMaxHits = ComboHits;
            tuning.ComboSecondaryChance = enraged ? RageComboSecondaryChance : ComboSecondaryChance;
            return tuning;
        }
    }
}
