/*
 * Keeps the rules for what a companion carries and is paid, as pure functions over plain values.
 * Carried goods live in a dictionary of item id to count. ReadInto fills it from an
 * "id:count;id:count" string and Write turns it back into one. Fits, Put and Take change it inside
 * the 16-slot, 50-per-slot limits. The rest turns stage, job, time and gold into wages, contract
 * phases, payment counts, loot shares and drop decisions.
 */
namespace PRIRONOR.Companions.Backpack
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// What a companion carries for itself.
    /// </summary>
    internal static class BackpackRules
    {
        internal const int MaxEntries = 16;
        internal const int MaxPerEntry = 50;
        internal const float PotionThreshold = 0.40f;
        internal const float ConsumableCooldown = 30f;
        internal const float LootShare = 0.10f;

        internal const int DesiredPotions = 3;

        internal const int StartingPotions = 2;

        internal const int DaysPerPayment = 7;
        internal const float ShoppingEvery = 60f;
        internal const int GraceDays = 1;

        internal static readonly string[] HealthPotions =
        {
            "MeadHealthMajor", "MeadHealthMedium", "MeadHealthMinor"
        };

        /// <summary>
        /// Stages 0-1 give Minor, 2-4 Medium, and 5 and above Major.
        /// </summary>
        internal static string StagePotion(int stage)
        {
            if (stage >= 5)
            {
                return "MeadHealthMajor";
            }

            return stage >= 2 ? "MeadHealthMedium" : "MeadHealthMinor";
        }

        internal static readonly string[] Antidotes =
        {
            "MeadPoisonResist"
        };

        // id:count;id:count
        internal static void ReadInto(string data, Dictionary<string, int> bag)
        {
            // Cleared first, so the bag ends up holding only what this string yields, and a null
            // or empty string leaves it empty.
            bag.Clear();

            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            string[] entries = data.Split(';');

            // Reading stops once 16 distinct ids are held, and later entries are dropped. Example:
            // "a:3;b:x;a:9;c:80" gives a=3 and c=50, because b has no number, the second a is a
            // duplicate, and 80 is capped at 50.
            for (int i = 0; i < entries.Length && bag.Count < MaxEntries; i++)
            {
                string[] pair = entries[i].Split(':');

                if (pair.Length != 2 || pair[0].Length == 0)
                {
                    continue;
                }

                if (!int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n <= 0)
                {
                    continue;
                }

                if (bag.ContainsKey(pair[0]))
                {
                    continue; // first count wins
                }

                bag[pair[0]] = Math.Min(n, MaxPerEntry);
            }
        }

        /// <summary>
        /// Ids containing a separator and non-positive counts are left out so the string reads back
        /// through ReadInto; the slot and per-entry caps are applied on that read, not here.
        /// </summary>
        internal static string Write(Dictionary<string, int> bag)
        {
            if (bag == null || bag.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in bag)
            {
                if (kv.Value <= 0)
                {
                    continue;
                }

                if (kv.Key.IndexOf(':') >= 0 || kv.Key.IndexOf(';') >= 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                sb.Append(kv.Key).Append(':').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>How many more of <paramref name="id"/> fit. Never negative, and never a new slot once full.</summary>
        internal static int Fits(Dictionary<string, int> bag, string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOf(':') >= 0 || id.IndexOf(';') >= 0)
            {
                return 0;
            }

            // An id already held may grow to 50: holding 45 leaves room for 5, and a count above
            // 50 yields 0 rather than a negative.
            if (bag.TryGetValue(id, out int have))
            {
                return Math.Max(0, MaxPerEntry - have);
            }

            return bag.Count >= MaxEntries ? 0 : MaxPerEntry;
        }

        /// <summary>
        /// Adds at most what Fits allows and returns how many were actually added; the caller keeps
        /// the rest. A non-positive n adds nothing and returns 0.
        /// </summary>
        internal static int Put(Dictionary<string, int> bag, string id, int n)
        {
            int fit = Math.Min(n, Fits(bag, id));
            if (fit <= 0)
            {
                return 0;
            }

            bag.TryGetValue(id, out int have);
            bag[id] = have + fit;
            return fit;
        }

        internal static bool Take(Dictionary<string, int> bag, string id)
        {
            if (!bag.TryGetValue(id, out int have) || have <= 0)
            {
                return false;
            }

            // Removing the key when its count reaches zero frees the slot, so Fits can offer it to
            // a new id.
            if (have == 1)
            {
                bag.Remove(id);
            }
            else
            {
                bag[id] = have - 1;
            }

            return true;
        }

        /// <summary>First id in preference order held in quantity, never a random one.</summary>
        internal static string First(Dictionary<string, int> bag, string[] preference)
        {
            for (int i = 0; preference != null && i < preference.Length; i++)
            {
                if (bag.TryGetValue(preference[i], out int have) && have > 0)
                {
                    return preference[i];
                }
            }

            return null;
        }

        internal static int Count(Dictionary<string, int> bag, string[] ids)
        {
            int total = 0;

            for (int i = 0; ids != null && i < ids.Length; i++)
            {
                if (bag.TryGetValue(ids[i], out int have))
                {
                    total += have;
                }
            }

            return total;
        }

        /// <summary>
        /// True only while health is above zero and strictly below the threshold, and 30 seconds
        /// have passed since the last consumable. Example: health 0.3, threshold 0.4, now 100 and
        /// last 75 give 25 seconds, so the result stays false until now reaches 105.
        /// </summary>
        internal static bool ShouldDrink(float health01, float threshold, float now, float lastConsumed)
        {
            if (health01 <= 0f || health01 >= threshold)
            {
                return false;
            }

            return now - lastConsumed >= ConsumableCooldown;
        }

        internal static int Wage(CompanionJob job, int stage)
        {
            int daily;

            switch (job)
            {
                case CompanionJob.Adventurer:
                    daily = 15;
                    break;

                case CompanionJob.Captain:
                    daily = 30;
                    break;

                case CompanionJob.Archer:
                    daily = 12;
                    break;

                case CompanionJob.Infantry:
                    daily = 10;
                    break;

                default:
                    return 0;
            }

            // The stage is clamped to 0-7 and halved with integer division before 1 is added, so
            // the multiplier runs 1, 1, 2, 2, 3, 3, 4, 4. An archer at stage 5 earns 12 * 3 = 36,
            // and unlisted jobs earn 0.
            return daily * (1 + Math.Max(0, Math.Min(7, stage)) / 2);
        }

        internal static int WeeklyWage(int dailyWage)
        {
            return dailyWage * DaysPerPayment;
        }

        /// <summary>
        /// Active until periodSeconds after paidUntilStart, then in grace for graceSeconds (a
        /// negative grace counts as 0), then expired; a NaN time or non-positive period counts as
        /// active. Example: start 1000, period 600 and grace 100 give active before 1600, grace
        /// from 1600, and expired from 1700.
        /// </summary>
        internal static int ContractPhase(double paidUntilStart, double now, double periodSeconds, double graceSeconds)
        {
            if (double.IsNaN(now) || periodSeconds <= 0)
            {
                return ContractActive;
            }

            double ends = paidUntilStart + periodSeconds;

            if (now < ends)
            {
                return ContractActive;
            }

            return now < ends + Math.Max(0, graceSeconds) ? ContractGrace : ContractExpired;
        }

        internal const int ContractActive = 0;
        internal const int ContractGrace = 1;
        internal const int ContractExpired = 2;

        /// <summary>
        /// A positive saved wage wins over the current one; otherwise the current wage is used,
        /// floored at 0.
        /// </summary>
        internal static int FrozenWeeklyWage(int savedWeekly, int currentWeekly)
        {
            return savedWeekly > 0 ? savedWeekly : Math.Max(0, currentWeekly);
        }

        internal static int PeriodsOwed(double lastPayment, double now, double secondsPerPeriod)
        {
            if (secondsPerPeriod <= 0 || now <= lastPayment)
            {
                return 0;
            }

            // Only whole periods count: last 0, now 250 and period 100 give 2.
            return (int)Math.Floor((now - lastPayment) / secondsPerPeriod);
        }

        internal static int DaysUntilPayment(double lastPayment, double now, double secondsPerDay)
        {
            if (secondsPerDay <= 0)
            {
                return 0;
            }

            // Time before lastPayment counts as zero elapsed and gives the full 7. Example: 2.5
            // elapsed days give ceil(4.5) = 5, and overdue gives 0.
            double elapsed = Math.Max(0, (now - lastPayment) / secondsPerDay);
            return (int)Math.Max(0, Math.Ceiling(DaysPerPayment - elapsed));
        }

        internal static int LootSharePerCompanion(int gold, int companions)
        {
            if (gold <= 0 || companions <= 0)
            {
                return 0;
            }

            // The 10% share is floored before dividing, and the division truncates: 95 gold among
            // 2 companions gives floor(9.5) = 9, then 4 each.
            return (int)Math.Floor(gold * LootShare) / companions;
        }

        internal static int AddGold(int current, int delta)
        {
            // A negative current counts as 0, and the sum is taken as a long so it cannot wrap.
            // The result is clamped to 0 through int.MaxValue, so 5 plus -8 gives 0.
            long sum = (long)Math.Max(0, current) + delta;
            if (sum < 0)
            {
                return 0;
            }

            return sum > int.MaxValue ? int.MaxValue : (int)sum;
        }

        internal const float DefaultEquipmentDropChance = 1f;
        internal const float DefaultWeaponDropChance = 1f;

        internal static int GuaranteedGold(int startingGold, int rank, int stage)
        {
            // A non-positive starting amount falls back to 20, so start 0, rank 2 and stage 3 give
            // 20 + 30 + 30 = 80.
            int start = startingGold > 0 ? startingGold : 20;
            int fromRank = Math.Max(0, rank) * 15;
            int farther = Math.Max(0, stage) * 10;
            return start + fromRank + farther;
        }

        internal static bool ShouldDropEquipment(bool isDuel, bool isEquipped, bool isGifted, double roll, float dropChance)
        {
            if (isDuel || isGifted)
            {
                return true;
            }

            // Duels and gifted items always drop. Otherwise only equipped items drop, when the
            // roll is below the chance clamped to 0-1, so a chance of 1 drops on any roll below 1.
            return isEquipped && roll < Math.Max(0f, Math.Min(1f, dropChance));
        }
    }
}
