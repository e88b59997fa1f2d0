/*
 * Holds the tuning constants for mastery arts and the venom poison formula, which multiplies a
 * base value by a clamped stack count.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Weapons.MasteryArts;

internal static class MasteryArtRules {
  internal const float PerfectTideScale = 1.5f;
  internal const float MirrorReflection = 0.5f;
  internal const float HunterMarkBonus = 1.2f;
  internal const int MaximumVenomStacks = 3;
  internal const double VenomSeconds = 10.0;
  internal const int MaximumSnares = 2;
  internal const float SnareRootSeconds = 2f;
  internal const float ShadowStrikeSeconds = 2f;
  internal const int MaximumShadowCharges = 3;
  internal const float FuryDamageTaken = 1.15f;
  internal const float HorizonChargeSeconds = 1.2f;
  internal const float StormChannelSeconds = 2f;
  internal const float StormWaveInterval = 0.6f;
  internal const float StormMoveTolerance = 0.5f;

  internal static float VenomPoison(float basePoison, int stacks) {
    if (float.IsNaN(basePoison) || basePoison <= 0f) {
      return 0f;
    }
    // Stacks are clamped to 1..MaximumVenomStacks, so a base of 20 with 5 stacks gives 60 and with
    // 0 stacks gives 20. A NaN or non-positive base returns 0 earlier.
    int count = Math.Max(1, Math.Min(MaximumVenomStacks, stacks));
    return basePoison * count;
  }

  internal const float EyeMoveTolerance = 1f;
  internal const float EyePulseSeconds = 0.5f;
}
