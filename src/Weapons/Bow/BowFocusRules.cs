/*
 * Constants and pure functions for bow focus. Evaluate returns InvalidState for a negative rank or
 * negative or non-finite inputs. It then checks, in order: NotLearned below rank 3, Cooldown
 * before availableAt, InsufficientStamina below 30, and otherwise Ready.
 */
using System;
using PRIRONOR.Weapons.Progression;
using UnityEngine;
namespace PRIRONOR.Weapons.Bow;
internal static class BowFocusRules
{
    internal const int RequiredRank = 3;
    internal const int EchoCount = 2;
    internal const float EchoDamageShare = 0.25f;
    internal const float EchoSpeedStep = 0.06f;
    internal const float StaminaCost = 30f;
    internal const double CooldownSeconds = 40.0;
    internal const float DurationSeconds = 20f;
    internal const float FullDrawSeconds = 0.04f;
    internal const float AnimationFactor = 4f;
    internal const float DrawDurationMin = 0.10f;
    internal const float SpeedFactor = 1.8f;
    internal const float ProjectileVelocity = 100f;
    internal const float ForceMultiplier = 2f;

    /// <summary>
    /// Index 0 (the primary) keeps full damage, indices 1 and 2 get 0.25, and any other index gets
    /// 0.
    /// </summary>
    internal static float ProjectileDamageShare(int index) => index == 0 ? 1f : index > 0 && index <= EchoCount ? EchoDamageShare : 0f;
    /// <summary>
    /// Index 1 gives 0.94 and index 2 gives 0.88.
    /// </summary>
    internal static float EchoSpeed(int index) => 1f - EchoSpeedStep * index;
    internal static double Cooldown(int rank) => BowMasteryRules.Cooldown(CooldownSeconds, rank);
    internal static float AdvanceDrawTime(float elapsed, float fullDrawTime, float delta)
    {
        if (!BowRetreatRules.IsFinite(elapsed) || !BowRetreatRules.IsFinite(fullDrawTime) || !BowRetreatRules.IsFinite(delta) || elapsed <= 0f || fullDrawTime <= 0f || delta <= 0f) return elapsed;
        // Each tick adds delta times (full / 0.04 − 1) to the timer. For a 1.2 s full draw that is
        // 29 extra deltas, so this advance alone covers the draw in about 0.041 s of ticks. A full
        // draw time of 0.04 s or less adds nothing, and invalid inputs return elapsed unchanged.
        return elapsed + delta * Math.Max(0f, fullDrawTime / FullDrawSeconds - 1f);
    }
    internal static BowRetreatAvailability Evaluate(int rank, float stamina, double now, double availableAt)
    {
        bool invalid = rank < 0 || !BowRetreatRules.IsFinite(stamina) || stamina < 0f || !BowRetreatRules.IsFinite(now) || !BowRetreatRules.IsFinite(availableAt) || now < 0.0 || availableAt < 0.0;
        if (invalid) return BowRetreatAvailability.InvalidState;
        bool learned = rank >= RequiredRank;
        bool enoughStamina = stamina >= StaminaCost;
        bool cooledDown = now >= availableAt;
        if (!learned) return BowRetreatAvailability.NotLearned;
        if (!cooledDown) return BowRetreatAvailability.Cooldown;
        return !enoughStamina ? BowRetreatAvailability.InsufficientStamina : BowRetreatAvailability.Ready;
    }
}
