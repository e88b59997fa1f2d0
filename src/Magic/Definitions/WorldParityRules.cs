/*
 * Shared formulas for impulse, wall, cloud, gravity, well, levitation, sky column, zero-gravity,
 * chain and weather spells. Inputs are clamped with Clamp01 or Math.Min/Max, so out-of-range
 * charges, ranks and timings land on the nearest bound. Cloud strikes defer to
 * WaterSpellRules.CloudBolts, and sky damage defers to MagicPowerRules.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Field-parity contracts for punctual, phased and weather spells.</summary>
    public static class WorldParityRules
    {
        public const float ImpulseTapSpeed = 18f;
        public const float ImpulseFullSpeed = 27.5f;
        public const float ImpulseGroundLift = 7f;

        public static float ImpulseScale(float charge, float maximum) {
            // Scale runs from 1 to 2.5 across charges 1 to maximum; the .01 floor stops division
            // by zero when maximum is 1.
            return 1f + 1.5f * Clamp01((charge - 1f) / Math.Max(.01f, maximum - 1f));
        }
        public static float ImpulseSpeed(float scale) {
            // Scale 2.5 gives 18 + 9.5 = 27.5, which equals ImpulseFullSpeed.
            return ImpulseTapSpeed + 9.5f * Clamp01((scale - 1f) / 1.5f);
        }

        /// <summary>Adds one floor at earth rank 4, or rank 6 for a fortress.</summary>
        public static int WallFloors(int earthRank, bool fortress, int baseFloors = 2) {
            // Example: earth rank 4 without a fortress gives 2 + 1 = 3 floors; a baseFloors value
            // below 1 counts as 1.
            return Math.Max(1, baseFloors) + (earthRank >= (fortress ? 6 : 4) ? 1 : 0);
        }

        /// <summary>Cloud strikes by water school rank, not by charge.</summary>
        public static int CloudStrikes(int waterRank) {
            return waterRank >= 6 ? WaterSpellRules.CloudBolts(waterRank, 1f) : (waterRank >= 5 ? WaterSpellRules.CloudBolts(waterRank, 1f) : (waterRank >= 4 ? WaterSpellRules.CloudBolts(waterRank, 1f) : WaterSpellRules.CloudBolts(waterRank, 1f)));
        }

        /// <summary>Slow grows with rank above the requirement and is halved on bosses.</summary>
        public static float GravitySlow(float baseFraction, int rank, int requiredRank, bool boss) {
            // Example: base .3, rank 6, required rank 4 gives .3*1.2 = .36, halved to .18 on a
            // boss; the .9 cap applies before the halving.
            return Math.Min(.9f, baseFraction * (1f + .1f * Math.Max(0, Math.Min(6, rank) - requiredRank))) * (boss ? .5f : 1f);
        }

        /// <summary>
        /// 4 s up to rank 4, then .75 s more per rank, reaching 5.5 s at rank 6.
        /// </summary>
        public static float WellSeconds(int rank) { return 4f + .75f * Math.Max(0, Math.Min(6, rank) - 4); }
        public static float LevitationSpeed(float power, bool fast) {
            return fast ? 10f + 3f * power : 5f + 1.5f * power;
        }
        public static float LevitationCost(float seconds, bool fast, float costFactor = 1f) {
            return Math.Max(0f, seconds) * 9f * (fast ? 2f : 1f) * Math.Max(0f, costFactor);
        }

        public static bool InSkyColumn(float horizontalSquared, float height, float radius) {
            return horizontalSquared <= radius * radius && height >= -4f && height <= 40f;
        }
        public static float ZeroGravityFallShare(float riseSeconds) {
            // A NaN rise time falls back to the .2 floor; 7 s gives .5.
            return float.IsNaN(riseSeconds) ? .2f : Math.Max(.2f, Clamp01(riseSeconds / 14f));
        }
        public static float ZeroGravityRadius(float riseSeconds) {
            // 3 at or below 3 s of rise, growing to 10 at 14 s.
            return float.IsNaN(riseSeconds) ? 3f : 3f + 7f * Clamp01((riseSeconds - 3f) / 11f);
        }

        public static float SkyDamage(bool flying) { return MagicPowerRules.Base(5) * (flying ? 1.5f : .6f); }
        /// <summary>Geometric falloff per chain jump.</summary>
        public static float ElectricChainScale(int jump) { return .35f * (float)Math.Pow(.75, Math.Max(0, jump)); }
        public static float ThunderChainScale(int jump) {
            return jump == 0 ? .7f : (jump == 1 ? .5f : .35f);
        }

        public static bool IsWeather(string id) {
            return id == "cumulonimbus" || id == "ventisca" || id == "diluvio" || id == "tormenta_electrica" || id == "huracan";
        }
        public static float ThunderMaximumSeconds(int rank) { return rank >= 6 ? 3f : 2.5f; }

        public static bool CanKeepPillar(float horizontalSquared, float height) {
            // Horizontal distance must be within 1.3 units (compared squared) and height must stay
            // under 80.
            return horizontalSquared <= 1.3f * 1.3f && height < 80f;
        }
        public static float Clamp01(float value) { return value < 0f ? 0f : (value > 1f ? 1f : value); }
    }
}
