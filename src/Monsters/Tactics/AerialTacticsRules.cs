using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    /// <summary>Pure rules of <see cref="AerialTacticsMotor"/>.</summary>
    public static class AerialTacticsRules
    {
        public const float OrbitRadius = 7, OrbitAltitude = 4, OrbitDrift = 360 / 30f;
        public const float OrbitMinSeconds = 1.5f, OrbitMaxSeconds = 3.5f;
        public const float RangedRadius = 17, RangedAltitude = 7, RangedTooClose = 9;
        public const float DiveMaxSeconds = 5, RecoverSeconds = 2.5f, RecoverSwing = 360f / 3;
        public const float EvadeRange = 5, HeavyEvadeRange = 7, EvadeChance = 0.5f;
        public const float EvadeCooldown = 4, EvadeSeconds = 1.2f, EvadeSide = 5, EvadeUp = 4;
        public const float WithdrawHealth = 0.30f, WithdrawSeconds = 6, WithdrawDistance = 20;
        public const float WithdrawAltitude = 10, ArriveDistance = 2;
        private static readonly string[] RangedPrefixes = { "Gjall", "Hatchling" };

        /// <summary>Gjall and hatchling actors attack from range; the others dive at targets.</summary>
        public static bool IsRanged(string prefab)
        {
            return TacticsRules.MatchesPrefix(prefab, RangedPrefixes);
        }

        /// <summary>A quarter turn from the facing, spread around the circle by index, drifting in alternating directions.</summary>
        public static float OrbitAngle(int index, int count, float facing, float elapsed)
        {
            int divisions = Math.Max(1, count);
            // With count 4, index 1 sits at 90 degrees; a count of zero or less is treated as 1,
            // and a negative index as 0.
            float spread = 360f * (Math.Max(0, index) % divisions) / divisions;
            // Even indices drift one way and odd indices the other at 12 degrees per second.
            // Negative elapsed time counts as zero.
            float drift = (index % 2 == 0 ? 1 : -1) * OrbitDrift * Math.Max(0, elapsed);
            return TacticsRules.Wrap(facing + 90 + spread + drift);
        }

        /// <summary>A random orbit interval between 1.5 and 3.5 seconds.</summary>
        public static float OrbitSeconds(float roll)
        {
            // The roll is clamped to 0..1 and maps to 1.5 + 2 * roll, so 0.5 gives 2.5 seconds.
            return OrbitMinSeconds + 2 * Math.Max(0, Math.Min(1, roll));
        }

        /// <summary>True when a diving actor that sees its target has orbited long enough and a dive slot is free.</summary>
        public static bool ShouldDive(bool ranged, float orbitElapsed, float orbitSeconds,
            int diving, int maxDivers, bool canSee)
        {
            // At least one diver is always allowed, even when maxDivers is zero or negative.
            return !ranged && canSee && orbitElapsed >= orbitSeconds && diving < Math.Max(1, maxDivers);
        }

        public static bool DiveOver(bool struck, bool punished, float diveElapsed)
        {
            return struck || punished || diveElapsed >= DiveMaxSeconds;
        }

        /// <summary>Swings the orbit angle by a third of a turn after a dive.</summary>
        public static float RecoverAngle(float currentAngle, bool clockwise)
        {
            return TacticsRules.Wrap(currentAngle + (clockwise ? RecoverSwing : -RecoverSwing));
        }

        /// <summary>
        /// True when the target is mid-attack and its weapon reaches this close
        /// (7 metres for heavy weapons, 5 otherwise).
        /// </summary>
        public static bool SwingThreat(bool started, bool canSee, bool heavy, float distance)
        {
            return started && canSee && !float.IsNaN(distance)
                && distance <= (heavy ? HeavyEvadeRange : EvadeRange);
        }

        /// <summary>
        /// True when the actor should flee once after sinking below 30% health: never a
        /// mini-boss, not yet withdrawn, with a real maximum so the ratio holds.
        /// </summary>
        public static bool ShouldWithdraw(float health, float maximum, bool alreadyWithdrew,
            bool miniBoss)
        {
            // Zero health and a non-positive maximum are both excluded, so the ratio is never
            // divided by zero. For example 25 of 100 is 0.25, below 0.30.
            return !miniBoss && !alreadyWithdrew && maximum > 0 && health > 0
                && health / maximum < WithdrawHealth;
        }

        /// <summary>True when a ranged actor is inside its 9-metre guard distance.</summary>
        public static bool RangedTooNear(float distance)
        {
            return !float.IsNaN(distance) && distance < RangedTooClose;
        }
    }

    /// <summary>Rules for the raised-shield guard of elite draugr and higher-level skeletons.</summary>
    public static class AncestralGuardRules
    {
        // After enough hits, a short warning and a raised-shield hold, then a cooldown.
        public const float Warning = 0.35f, Hold = 0.65f, Cooldown = 8f;

        public static bool Eligible(string prefab, int level)
        {
            return string.Equals(prefab, "Draugr_Elite", StringComparison.Ordinal)
                || (prefab != null && prefab.StartsWith("Skeleton", StringComparison.Ordinal)
                    && level >= 2);
        }

        public static bool CanReady(int hits, bool ready, bool heavy, bool visible,
            float distance, float facing)
        {
            // Needs three or more hits, no heavy weapon, a distance within 0..4 metres and a
            // facing of at least 0.3.
            return hits >= 3 && ready && heavy == false && visible && distance >= 0
                && distance <= 4 && facing >= 0.3f;
        }
    }
}
