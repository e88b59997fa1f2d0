/*
 * Decides how monsters use a stamina pool: its size, a temper rolled from a seed, how long combos
 * run, and when to leap in or hop back. MonsterStamina holds one pool. Configure sizes it, Spend
 * drains it and marks it exhausted below one attack's cost, and Tick regenerates it only after a
 * delay, clearing exhaustion at half the maximum.
 */
namespace PRIRONOR.Monsters.Tactics
{
    public static class MonsterStaminaRules
    {
        public const float AttackCost = 20f;
        public const float DefendCost = 15f;
        public const float RegenPerSecond = 10f;
        public const float RegenDelay = 1.2f;
        public const float RecoveredShare = .5f;
        public const float MeasuredReserve = 25f;
        public const int RecklessExtraHits = 2;
        public const float LeapCost = 25f;
        public const float LeapMin = 4.5f;
        public const float LeapMax = 9f;
        public const float LeapMaxHeight = 2.5f;
        public const float LeapCooldown = 9f;
        public const float LeapChance = .4f;
        public const float LeapMinPower = 20f;
        public const float BackJumpRange = 3.5f;
        public const float BackJumpBelow = .4f;
        public const float BackJumpCooldown = 8f;
        public const float BackJumpDistance = 4f;

        public static float Max(int level, bool miniBoss, float playerPower)
        {
            float power = Clamp(playerPower, 0f, 100f);
            // Example: level 3, not a mini-boss, player power 40 gives 50 + 15 × 2 = 80, plus 28 =
            // 108; as a mini-boss it is 120 + 28 = 148.
            float basic = 50f + DefendCost * System.Math.Max(0, level - 1);
            // Mini-bosses get a larger reserve.
            return (miniBoss ? basic * 1.5f : basic) + power * .7f;
        }

        public static MonsterTemper Temper(int seed, float playerPower)
        {
            float power = Clamp(playerPower, 0f, 100f);
            float patient = 10f + power * .25f;
            float measured = 30f + power * .25f;
            // The seed is read as unsigned, so negative seeds still map into 0..99. At power 0 the
            // split is 10 Patient, 30 Measured and 60 Reckless; at power 100 it is 35, 55 and 10.
            float roll = (uint)seed % 100;
            if (roll < patient) return MonsterTemper.Patient;
            return roll < patient + measured ? MonsterTemper.Measured : MonsterTemper.Reckless;
        }

        public static int ComboCap(MonsterTemper temper, int baseCap, bool targetOpen)
        {
            switch (temper)
            {
                case MonsterTemper.Reckless: return baseCap + RecklessExtraHits;
                // A Patient monster strikes once unless the target is open, in which case it gets
                // the Reckless cap.
                case MonsterTemper.Patient: return targetOpen ? baseCap + RecklessExtraHits : 1;
                default: return baseCap;
            }
        }

        public static bool ContinuesCombo(MonsterTemper temper, float stamina, bool exhausted, int followUps, int baseCap, bool targetOpen)
        {
            if (exhausted) return false;
            float reserve = temper == MonsterTemper.Measured ? MeasuredReserve : 0f;
            // A Measured monster keeps 25 in reserve, so it needs 45 stamina to continue rather
            // than 20.
            return followUps + 1 < ComboCap(temper, baseCap, targetOpen) && stamina >= AttackCost + reserve;
        }

        public static bool MayDefend(float stamina, bool exhausted) => !exhausted && stamina >= DefendCost;

        public static bool LeapsIn(
            MonsterTemper temper,
            float stamina,
            bool exhausted,
            float distance,
            float heightAbove,
            bool canSee,
            bool targetOpen,
            float playerPower,
            int level)
        {
            if (exhausted || !canSee || float.IsNaN(distance) || distance < LeapMin || distance > LeapMax || heightAbove > LeapMaxHeight)
                return false;
            // Monsters below level 2 do not leap while the clamped player power is under 20.
            if (level < 2 && Clamp(playerPower, 0f, 100f) < LeapMinPower)
                return false;
            if (temper == MonsterTemper.Patient && !targetOpen) return false;
            float reserve = temper == MonsterTemper.Measured ? MeasuredReserve : 0f;
            // A leap must leave enough stamina for the attack that follows: 45, or 70 when
            // Measured.
            return stamina >= LeapCost + AttackCost + reserve;
        }

        public static bool JumpsBack(float stamina, float max, bool exhausted, float distance, bool inCombo)
        {
            return !inCombo && max > 0f && distance <= BackJumpRange && (exhausted || stamina < max * BackJumpBelow);
        }

        public static bool TargetOpen(bool staggering, bool inAttack, float staminaShare)
        {
            return staggering || inAttack || staminaShare < .25f;
        }

        private static float Clamp(float v, float min, float max) => float.IsNaN(v) ? min : v < min ? min : v > max ? max : v;
    }

    public sealed class MonsterStamina
    {
        public float Max { get; private set; }
        public float Current { get; private set; }
        public bool Exhausted { get; private set; }
        private float _lastSpend = -100f;
        private float _lastTick = -1f;

        public void Configure(float max)
        {
            // Non-positive or NaN maximums are ignored. The first call fills the pool; later calls
            // only lower Current to a smaller Max and never raise it.
            if (max <= 0f || float.IsNaN(max)) return;
            bool first = Max <= 0f;
            Max = max;
            if (first || Current > Max) Current = Max;
        }

        public void Tick(float now)
        {
            // Regen counts only from the later of the last tick and the end of the delay: a spend
            // at 10, last tick at 10.5 and now at 11.5 give 10 × (11.5 − 11.2) = 3. The first call
            // only records the time.
            if (_lastTick >= 0f && now > _lastTick && now - _lastSpend >= MonsterStaminaRules.RegenDelay)
                Current = System.Math.Min(Max, Current + MonsterStaminaRules.RegenPerSecond * (now - System.Math.Max(_lastTick, _lastSpend + MonsterStaminaRules.RegenDelay)));
            _lastTick = now;
            if (Exhausted && Current >= Max * MonsterStaminaRules.RecoveredShare) Exhausted = false;
        }

        public void Spend(float cost, float now)
        {
            if (cost <= 0f) return;
            Current = System.Math.Max(0f, Current - cost);
            _lastSpend = now;
            // Exhaustion starts below one attack's cost and lasts until Tick sees half of Max
            // again.
            if (Current < MonsterStaminaRules.AttackCost) Exhausted = true;
        }
    }
}
