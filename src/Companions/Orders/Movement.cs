using System;
using HarmonyLib;

namespace PRIRONOR.Companions.Orders
{
    /// <summary>
    /// Active/Guard/Rest/Regroup movement rules and their distance thresholds.
    /// </summary>
    internal static class CompanionOrderRules
    {
        internal const float DefaultLeash = 30f;
        internal const float LeaderAbandonDistance = 8f;
        internal const float SelfDefenceDistance = 12f;
        internal const float FreeHuntRadius = 40f;

        internal const double RoamPeriodSeconds = 900.0; // fifteen minutes at every difficulty

        /// <summary>
        /// Sixty percent is enough to make wandering recognisable without inventing a second pathfinder.
        /// </summary>
        internal const float RoamChance = 0.6f;

        internal const float SupportDistance = 42f;
        internal const float FarBehind = 20f;
        internal const float Lost = 90f;
        internal const float StuckDistance = 10f;
        internal const int StuckSeconds = 8;
        internal const int StuckLong = 20;
        internal const int SwimStuckSeconds = 12;
        internal const float SwimDetourSeconds = 2.5f;
        internal const float CatchUpPause = 8f;
        internal const float SitWithLeaderDistance = 6f;
        internal const float SheatheAfterSeconds = 6f;
        internal const float ExitMargin = 4f;

        // A returning companion keeps walking back until he is within this share of the radius.
        internal const float ReturnFraction = 0.6f;

        internal const float TargetMargin = 6f;
        internal const float KeepMargin = 5f;
        internal const float ArriveHeight = 2.2f;
        internal const float LeaveHeight = 3f;

        /// <summary>
        /// Zero or negative time is epoch 0; e.g. 1800 seconds is epoch 2.
        /// </summary>
        internal static long RoamEpoch(double worldSeconds) { return worldSeconds <= 0.0 ? 0L : (long)(worldSeconds / RoamPeriodSeconds); }

        /// <summary>
        /// An unled companion takes orders from anyone with a nonzero id.
        /// </summary>
        internal static bool CanCommand(long leaderId, long playerId) { return playerId != 0L && (leaderId == 0L || leaderId == playerId); }

        internal static bool IsValid(int order) { return order >= 0 && order <= 5; }

        internal static bool MayEngagePeaceful(bool peaceful, bool externalBrain, bool recentAggressor, bool huntOrdered)
        {
            // Peaceful targets are engaged only after they attacked, or on a hunt order when no
            // external brain drives the body.
            return !peaceful || recentAggressor || (!externalBrain && huntOrdered);
        }

        /// <summary>A companion starts heading home past the radius plus a margin and stops once inside a share of it.</summary>
        internal static bool Returning(bool before, float distance, float radius)
        {
            // Hysteresis: with radius 30 a companion turns back past 34 and stops once within 18.
            return before ? distance > radius * ReturnFraction : distance > radius + ExitMargin;
        }

        // The companion may chase further than the leash, but never for the whole country.
        internal static float CombatRadius(float leash)
        {
            // E.g. leash 30 gives 45; short leashes still get 40.
            return Math.Max(leash + 15f, FreeHuntRadius);
        }

        internal static bool CanPursueAnchored(float enemyToAnchor, float radius, bool alreadyPursuing = false)
        {
            return enemyToAnchor <= radius + 6f + (alreadyPursuing ? 5f : 0f);
        }

        internal static bool CanPursueFollowing(float selfToLeader, float selfToEnemy, float enemyToLeader,
                                                float leash, bool recentAggressor, bool alreadyPursuing = false)
        {
            // A pursuit already under way gets 5 extra units on every limit, so it does not
            // flicker at the edges.
            float slack = alreadyPursuing ? 5f : 0f;
            // Never chases once more than 8 (13 while pursuing) from the leader, even when
            // attacked.
            if (selfToLeader > LeaderAbandonDistance + slack) return false;
            if (recentAggressor || selfToEnemy <= SelfDefenceDistance + slack)
                return true;
            float radius = CombatRadius(leash) + slack;
            return selfToLeader <= radius &&
                   (enemyToLeader <= radius + 6f ||
                    selfToEnemy <= 28f + slack);
        }

        /// <summary>Lost, far behind and stalled all play the same catch-up; only what may hold him back differs.</summary>
        internal static bool ShouldCatchUp(float distance, bool inCombat, int stuckSeconds,
                                           bool paused, bool unreachableHeight, bool strandedInWater)
        {
            // From 20 on he always catches up unless paused, even in combat.
            if (distance >= FarBehind) return !paused;
            if (inCombat || paused) return false;
            // Always true here, since distance is below FarBehind at this point.
            if (!(distance > FarBehind))
            {
                if (stuckSeconds >= StuckSeconds && distance > StuckDistance) return true;
                if (stuckSeconds >= StuckLong) return true;
                if (unreachableHeight && stuckSeconds >= 6) return true;
                return strandedInWater && stuckSeconds >= 5;
            }
            return true;
        }

        /// <summary>
        /// While the leader is teleporting, or at the height the world itself ferries a body to, chasing him makes
        /// the companion catch him at the next trigger and continue a journey by proxy.
        /// </summary>
        internal static bool CatchUpBlockedByTransition(bool leaderTeleporting, float leaderY, float selfY)
        {
            return leaderTeleporting || leaderY > 2500f || Math.Abs(leaderY - selfY) > 500f;
        }

        internal static bool Arrived(bool wasArrived, float distance, float dy, bool swimming, bool onGround)
        {
            // Swimming never counts as arrived, so arrival waits for the shore.
            if (swimming) return false; // Water neither grounds nor paces a body
            float height = Math.Abs(dy);
            // Once arrived, the looser 12 and 3 limits keep him arrived; first arrival needs
            // ground, under 10 and under 2.2.
            return wasArrived
                ? distance < SelfDefenceDistance && height < 3f
                : onGround && distance < StuckDistance && height < ArriveHeight;
        }

        /// <summary>
        /// Recovery stays blocked until the channel time has passed.
        /// </summary>
        internal static bool RecoveryBlockedByChannel(float now, float channelUntil)
        {
            return now < channelUntil;
        }
    }

    /// <summary>Rank- and role-scaled survival: retreating, keeping distance and dodging.</summary>
    internal static class CompanionSurvivalRules
    {
        internal const int RankS = 6;

        /// <summary>Health share above the retreat point at which a companion returns to the fight.</summary>
        internal const float ReturnExtra = 0.30f;
        internal const float RetreatSeconds = 6f;
        internal const float RetreatCooldown = 18f;
        internal const float BackOffSeconds = 0.7f;
        internal const float BackOffCooldown = 2.5f;

        internal const float RetreatDistance = 12f;
        internal const float HopSpeed = 5.5f;
        internal const float HopUp = 3.5f;

        static readonly float[] DodgeR = { 0.04f, 0.08f, 0.13f, 0.19f, 0.26f, 0.33f, 0.4f };
        static readonly float[] DodgeCooldownR = { 7f, 6f, 5f, 4.5f, 4f, 3.2f, 2.5f };
        static readonly float[] RetreatR = { 0.1f, 0.13f, 0.16f, 0.2f, 0.24f, 0.27f, 0.3f };
        static readonly float[] DistanceR = { 0f, 0f, 4f, 5f, 6f, 6.5f, 7f };
        /// <summary>
        /// Role multipliers by index; unknown roles use index 0.
        /// </summary>
        static readonly float[] DodgeRole = { 1f, 0.6f, 1.2f, 1.2f, 1.3f };
        static readonly float[] RetreatRole = { 1f, 0.7f, 1.15f, 1.25f, 1.1f };
        static readonly bool[] DistanceRole = { false, false, true, true, true };

        internal static int Rank(int rank) { return Math.Max(0, Math.Min(RankS, rank)); }

        static int Role(int role) { return role >= 0 && role < DodgeRole.Length ? role : 0; }

        /// <summary>The health fraction at which a companion lets go.</summary>
        internal static float RetreatAt(int rank, int role)
        {
            return RetreatR[Rank(rank)] * RetreatRole[Role(role)];
        }

        internal static float ReturnAt(int rank, int role)
        {
            // E.g. retreating at 0.16 returns at 0.46; capped at 0.95.
            return Math.Min(0.95f, RetreatAt(rank, role) + ReturnExtra);
        }

        /// <summary>Separation kept while a living foe keeps pressing. Strikers and tanks keep none.</summary>
        internal static float SafeDistance(int rank, int role)
        {
            return DistanceRole[Role(role)] ? DistanceR[Rank(rank)] : 0f;
        }

        /// <summary>Chance to slip an incoming hit. Chance, never immunity.</summary>
        internal static float Dodge(int rank, int role)
        {
            // E.g. rank 6 with multiplier 1.3 gives 0.52; the cap keeps any dodge below certainty.
            return Math.Min(0.95f, DodgeR[Rank(rank)] * DodgeRole[Role(role)]);
        }

        internal static float DodgeCooldown(int rank)
        {
            return DodgeCooldownR[Rank(rank)];
        }
    }
}
