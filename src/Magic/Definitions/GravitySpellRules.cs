/*
 * Rules for gravity spells: grasp range, speed and mana totals, a metered budget object, rise and
 * fall timing, and area constants and payloads. GravityGraspBudget is the only stateful type here.
 * Credit raises the paid total, Serve hands out time only from the balance of paid minus served,
 * and Clear resets both counters for the next grasp.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    public static class GravityGraspRules
    {
        public const string Id = "presa_gravitatoria";
        public const float Entry = 35;
        public const float Upkeep = 12;
        public const float InitialDistance = 6;
        public const float MinimumDistance = 3;

        /// <summary>
        /// The base reuses Upkeep's value of 12 and adds 2 per rank above 3 for at most 3 steps, so
        /// ranks up to 3 give 12 and rank 6 or higher gives 18.
        /// </summary>
        public static float Range(int rank) { return Upkeep + 2 * Math.Max(0, Math.Min(3, rank - 3)); }
        public static float Speed(int rank) { return 3 + .5f * Math.Max(0, Math.Min(3, rank - 3)); }
        /// <summary>
        /// Rank 3 or below gives 2, rank 4 gives 2.5, and rank 5 or higher gives 3.
        /// </summary>
        public static float Height(int rank) { return Math.Min(3f, 2 + .5f * Math.Max(0, rank - 3)); }
        public static float Distance(float distance, float wheel, int rank)
        {
            // A non-finite distance or wheel value resets to 6. Otherwise the sum is clamped to
            // [3, Range(rank)]; at rank 6, distance 16 plus wheel 4 gives 18.
            return !Finite(distance) || !Finite(wheel)
                ? InitialDistance
                : Math.Max(MinimumDistance, Math.Min(Range(rank), distance + wheel));
        }
        /// <summary>
        /// Non-finite or negative seconds count as 0; 2 seconds cost 35 + 24 = 59.
        /// </summary>
        public static float Total(float seconds) { return Entry + Upkeep * Math.Max(0, Finite(seconds) ? seconds : 0); }
        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    // Authoritative metered service clock: never runs ahead of paid mana.
    public sealed class GravityGraspBudget
    {
        public float Paid { get; private set; }
        public float Served { get; private set; }
        public float Remaining { get { return Math.Max(0, Paid - Served); } }
        public bool Credit(float total)
        {
            // Accepts a total only if it is finite, not below Paid, and at most 0.5 above Served;
            // a total equal to Paid is accepted.
            if (!GravityGraspRules.Finite(total) || total < Paid || total > Served + .5f) return false;
            Paid = total;
            return true;
        }
        public float Serve(float dt)
        {
            if (!GravityGraspRules.Finite(dt) || dt <= 0) return 0;
            // Serves at most the remaining balance: with Paid 5 and Served 4.8, a dt of 0.5 serves
            // 0.2. A non-finite or non-positive dt serves nothing.
            float served = Math.Min(dt, Remaining);
            Served += served;
            return served;
        }
        /// <summary>
        /// 12 per remaining unit, the same value as GravityGraspRules.Upkeep.
        /// </summary>
        public float Refund { get { return Remaining * 12; } }
        public void Clear() { Paid = Served = 0; }
    }

    public static class GravityMotionRules
    {
        public const float MinRise = 3;
        public const float MaxRise = 14;
        public const float RiseSpeed = 6.4f;
        private const float MaximumFallSpeed = 50;

        public static float RiseTime(float charge)
        {
            if (float.IsNaN(charge)) charge = 1;
            // NaN and charges below 1 count as 1, and the rise is 3 plus 2.5 per charge above 1,
            // clamped to 3..14; a charge of 3 gives 8.
            return ClampRise(3 + 2.5f * (Math.Max(1, charge) - 1));
        }
        public static float Height(float rise) { return RiseSpeed * ClampRise(rise); }
        public static float FallTime(float rise)
        {
            rise = ClampRise(rise);
            float height = Height(rise);
            // Takes the larger of 0.4 + 0.04 * rise and 2 * height / 50. At rise 14 the height is
            // 89.6, giving 3.584 over 0.96; at rise 3 the height is 19.2, giving 0.768 over 0.52.
            return Math.Max(0.4f + .04f * rise, 2 * height / MaximumFallSpeed);
        }
        public static float ImpactTime(float rise) { return ClampRise(rise) + FallTime(rise); }

        private static float ClampRise(float rise)
        {
            // NaN falls back to the minimum of 3.
            return float.IsNaN(rise) ? 3 : Math.Max(MinRise, Math.Min(MaxRise, rise));
        }
    }

    public static class GravitySpellRules
    {
        public const float BossPushShare = .5f;
        // The visible pull needs breathing room, but the equipped line stays the authority.
        public const float PullRange = 25;
        public const float PullWidth = 1.5f;
        public const float PullPush = 120;
        public const float PullStagger = 3;
        public const float PullDamage = 1;
        public const float PressureRadius = 6;
        public const float PressureSlow = .7f;
        public const int PressureSlowRank = 3;
        public const float WellRadius = 8f;
        public const float WellPushPerPower = 45;
        public const float WellSlow = .5f;
        public const int WellSlowRank = 4;
        public const float SkyRadius = 12;
        public const float SkyFlyingPush = 200, SkyGroundPush = 30;
        public const float SkyFlyingStagger = 5, SkyGroundStagger = 2;
        public const float SkyFlyingSlow = .9f, SkyGroundSlow = .6f;
        public const int SkySlowRank = 5;
        public const float BurrowDistance = 15;
        public const float BurrowDelay = .55f;
        public const float LevitationRelaunch = .35f, LevitationCooldown = 8;

        /// <summary>
        /// Built once, when the class is first initialized, from MagicPowerRules tier values.
        /// </summary>
        public static readonly SpellAreaPayload Pressure = new SpellAreaPayload(
            MagicPowerRules.Base(3) * 0.8f, 0, 0, 0, 0, 3, 0, 0);
        public static readonly SpellAreaPayload Well = new SpellAreaPayload(
            MagicPowerRules.Base(4) * 0.1f, 0, 0, 0, WellPushPerPower, 0.6f, 0, 0);
        public static readonly SpellAreaPayload ZeroFall = new SpellAreaPayload(
            MagicPowerRules.Base(6), 0, 0, 0, 0, 4, 0, 0);
        /// <summary>
        /// Reuses PullRange's value of 25 as the base and adds 5 per rank in 0..6, giving 25 to 55.
        /// </summary>
        public static float LightSeconds(int rank) { return PullRange + 5f * Math.Max(0, Math.Min(6, rank)); }
    }
}
