/*
 * Holds the guards' combat constants and packs them into the shared NpcMeleeTuning. It also
 * provides two predicates: one for whether a guard may receive a coordinated assignment, and one
 * for which target source counts.
 */
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Guards
{
    /// Guild guard tuning over the reusable NpcCombat primitives: archers backstep and skip melee combos.
    static class GuildGuardCombatRules
    {
        internal const float RetreatAt = 0.2f, ReturnAt = 0.5f, RetreatSeconds = 6f;
        internal const float RetreatCooldown = 18f, RetreatDistance = 12f;

        internal const float ProjectileDodgeChance = 0.19f, ProjectileDodgeCooldown = 4.5f;

        internal const float DodgeChance = 0.30f, DodgeCooldown = 4f, DodgeSeconds = 0.65f, DodgeDistance = 2.5f;

        internal const float HopSpeed = 5.5f, HopUp = 3.5f;

        internal const float EngageRadius = 28f, BlockRange = 4.2f, BlockMinFacing = 0.45f;
        internal const float BlockChanceShield = 0.65f, BlockChanceWeapon = 0.50f, BlockHoldSeconds = 0.65f, BlockCooldown = 2.8f;

        internal const int ComboHits = 3;

        internal const float ComboSecondaryChance = 0.25f;

        /// <summary>
        /// Builds a new tuning object on each call. With ranged set, a dodge becomes a backstep and
        /// both combo settings are zeroed. The reach parameter defaults to 2.
        /// </summary>
        internal static NpcMeleeTuning Tuning(bool ranged, float reach = 2f) => new NpcMeleeTuning
        {
            DodgeChance = DodgeChance, DodgeCooldown = DodgeCooldown, DodgeSeconds = DodgeSeconds,
            DodgeDistance = DodgeDistance, DodgeBackstep = ranged,
            BlockRange = BlockRange, BlockMinFacing = BlockMinFacing,
            BlockChanceShield = BlockChanceShield, BlockChanceWeapon = BlockChanceWeapon,
            BlockHoldSeconds = BlockHoldSeconds, BlockCooldown = BlockCooldown,
            ComboMaxHits = ranged ? 0 : ComboHits,
            ComboSecondaryChance = ranged ? 0f : ComboSecondaryChance,
            PursuitReach = reach, PursuitCanJump = true,
            RetreatAt = RetreatAt, ReturnAt = ReturnAt, RetreatSeconds = RetreatSeconds,
            RetreatCooldown = RetreatCooldown, RetreatDistance = RetreatDistance,
            ProjectileDodgeChance = ProjectileDodgeChance, ProjectileDodgeCooldown = ProjectileDodgeCooldown,
            HopSpeed = HopSpeed, HopUp = HopUp
        };

        /// True when the guard has authority, is alive and is in range for a coordinated combat assignment.
        internal static bool CanReceiveAssignment(bool hasAuthority, bool isAlive, float distanceSquared) =>
            hasAuthority && isAlive && GuildGuardPatrolRules.CanReceiveCombatAssignment(distanceSquared);

        /// <summary>
        /// When coordination is available only the assigned target counts, even if the native
        /// target is valid; otherwise the native target decides. For example, (true, false, true)
        /// yields false.
        /// </summary>
        internal static bool HasCombatTarget(bool coordinationAvailable, bool hasAssignedTarget, bool nativeTargetIsValid) =>
            coordinationAvailable ? hasAssignedTarget : nativeTargetIsValid;
    }
}
