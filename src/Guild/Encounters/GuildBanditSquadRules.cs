using PRIRONOR.Foundation.Public.Npc;
using System;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>Tracks one archer volley and the recovery after it.</summary>
    public sealed class BanditBurstSequence
    {
        /// <summary>
        /// Absolute time after which an unfinished volley is closed by Expire; set only when a new
        /// volley begins.
        /// </summary>
        private float _expires;
        /// <summary>Remaining committed shots; zero lets a new volley begin.</summary>
        public int Remaining { get; private set; }
        /// <summary>Absolute time before another hailing arrow may begin.</summary>
        public float RecoverUntil { get; private set; }
        /// <summary>Starts a volley of three or four arrows that expires after six seconds.</summary>
        public void Begin(float now, int seed) { if (Remaining == 0) { Remaining = GuildBanditSquadRules.BurstSize(seed); _expires = now + 6f; } }
        /// <summary>One arrow has been committed; finishing the sequence starts recovery.</summary>
        public void Commit(float now) { if (Remaining > 0 && --Remaining == 0) RecoverUntil = now + 1.25f; }
        /// <summary>A hit or another action interrupted the volley.</summary>
        public void Interrupt(float now) { Remaining = 0; RecoverUntil = now + 1.25f; }
        /// <summary>Closes a sequence whose playable opening has passed.</summary>
        public bool Expire(float now) { if (Remaining == 0 || now < _expires) return false; Interrupt(now); return true; }
        /// <summary>Clears the volley and its recovery.</summary>
        public void Reset() { Remaining = 0; RecoverUntil = 0f; }
    }
    /// <summary>Shared bounded shield and melee pressure rules.</summary>
    public static class GuildBanditSquadRules
    {
        /// <summary>Recovery after a volley ends.</summary>
        public const float BurstRecovery = 1.25f;
        /// <summary>Bounded visual charge before upheaval.</summary>
        public const float ControlWarning = .8f;
        /// <summary>Application protection after a forced posture.</summary>
        public const float ControlRecovery = 8;
        /// <summary>Chance to accept a dodge window.</summary>
        public const float DodgeChance = .28f;
        /// <summary>Cooldown between dodges.</summary>
        public const float DodgeCooldown = 3.2f;
        /// <summary>Brief evasive move.</summary>
        public const float DodgeSeconds = .65f;
        /// <summary>Maximum side step used by a dodge.</summary>
        public const float DodgeDistance = 2.6f;
        /// <summary>Maximum useful block range.</summary>
        public const float BlockRange = 4.2f;
        /// <summary>Minimum attacker-target alignment for a block.</summary>
        public const float BlockMinFacing = .45f;
        /// <summary>Shield block chance after multiplier.</summary>
        public const float BlockChanceShield = .65f;
        /// <summary>Weapon and shield block chance after multiplier.</summary>
        public const float BlockChanceSword = .5f;
        /// <summary>Held defensive guard duration.</summary>
        public const float BlockHoldSeconds = .65f;
        /// <summary>Recharge after a block.</summary>
        public const float BlockCooldown = 2.8f;
        /// <summary>Tactical target review step.</summary>
        public const float ThinkSeconds = .35f;
        /// <summary>Maximum side-step search range.</summary>
        public const float FlankMaxRange = 14f;
        /// <summary>Close distance required to side step.</summary>
        public const float FlankMinRange = 2.4f;
        /// <summary>Lateral movement is committed this early and does not merely wait for close contact.</summary>
        public const float FlankBehind = 1.7f;
        /// <summary>Shared simultaneous disruption durations.</summary>
        public const float SandSeconds = 1.5f, NetSeconds = 2f, BuffSeconds = 8f;
        /// <summary>Melee profiles with distinct shield start and hold timings.</summary>
        public static NpcMeleeTuning Tuning(float pursuitReach = 2f) => NpcMeleeTuning.WithBlockAndEvasion(
            DodgeChance, DodgeCooldown, DodgeSeconds, DodgeDistance, false, BlockRange, BlockMinFacing,
            BlockHoldSeconds, BlockChanceSword, BlockHoldSeconds, BlockCooldown,
            pursuitReach, true);
        /// <summary>Deterministically splits a squad without assigning every member to the same fighting style.</summary>
        public static BanditSquadRole Role(bool leader, int slot)
            => leader ? BanditSquadRole.Front : Roles[(uint)slot % Roles.Length];
        /// <summary>Three or four arrows for one archer.</summary>
        public static int BurstSize(int seed) => 3 + (int)((uint)seed % 2);
        /// <summary>Role for member 1..n; the final member remains the integral support body.</summary>
        public static BanditSquadRole MemberRole(int slot, int members)
            => slot == members - 1 ? BanditSquadRole.Support : Assault[(uint)slot % Assault.Length];
        /// <summary>True when a body owns magical power.</summary>
        public static bool IsCaster(BanditSquadRole role) => role == BanditSquadRole.Mage || role == BanditSquadRole.Support;
        /// <summary>True when the shared AI backend's shield may be selected automatically.</summary>
        public static bool UsesShield(BanditSquadRole role) => role == BanditSquadRole.Front || role == BanditSquadRole.Trapper;
        /// <summary>True below half life while still alive.</summary>
        public static bool CanHeal(float health, float maximum) => maximum > 0f && health > 0f && health < maximum * .5f;
        /// <summary>Support hardening occupies the normal action in return for a direct chip effect.</summary>
        public static bool CanHarden(bool hasLiveEnemy, float healthFraction)
            => hasLiveEnemy && healthFraction > 0 && healthFraction < 0.65f;
        /// <summary>Thirty percent restoration amount.</summary>
        public static float HealAmount(float maximum) => Math.Max(0, maximum) * .3f;
        /// <summary>Application recovery and dodge invincibility block trap result.</summary>
        public static bool CanControl(long now, long resistantUntil, bool dodgeInvincible)
            => now >= resistantUntil && !dodgeInvincible;
        /// <summary>True inside the brief forward cone while the target is not shielding.</summary>
        public static bool CanSand(float distanceSquared, float facingDot, bool shieldFacing)
            => !float.IsNaN(distanceSquared) && !float.IsInfinity(distanceSquared) && distanceSquared <= 12.25f
                && distanceSquared >= 0 && facingDot >= .5f && !shieldFacing;
        /// <summary>True for a finite value.</summary>
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Knife prefab for a rank, clamped to the table.</summary>
        public static string Dagger(int rank) => Daggers[Math.Max(0, Math.Min(Daggers.Length - 1, rank))];
        /// <summary>
        /// Cycled by slot modulo five, so slots 0..4 get Swordsman, Front, Mage, Support, Archer
        /// and slot 5 wraps to Swordsman; the cast to uint keeps a negative slot from giving a
        /// negative index.
        /// </summary>
        private static readonly BanditSquadRole[] Roles = new[] { BanditSquadRole.Swordsman, BanditSquadRole.Front, BanditSquadRole.Mage, BanditSquadRole.Support, BanditSquadRole.Archer };
        /// <summary>
        /// Support is left out here because MemberRole gives it only to the last member; slot 4 of
        /// six wraps back to Swordsman.
        /// </summary>
        private static readonly BanditSquadRole[] Assault = new[] { BanditSquadRole.Swordsman, BanditSquadRole.Mage, BanditSquadRole.Archer, BanditSquadRole.Front };
        /// <summary>
        /// Indexed by rank after clamping to 0..6, so a rank of 9 yields the last entry and a
        /// negative rank the first.
        /// </summary>
        private static readonly string[] Daggers = { "KnifeFlint", "KnifeCopper", "KnifeCopper", "KnifeSilver", "KnifeSilver", "KnifeBlackMetal", "KnifeBlackMetal" };
    }
}
