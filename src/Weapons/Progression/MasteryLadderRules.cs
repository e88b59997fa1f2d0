/*
 * Defines the seven-rank mastery ladder and the arithmetic around it. Experience maps to a rank
 * through ascending thresholds. The rank actually granted is the lower of that rank and a gate cap
 * built from boss kills and trial counts, unless an explicitly granted rank lifts the cap. Helpers
 * convert from a ten-rank legacy ladder, split a school share and classify kills into trials.
 * WeaponSchoolRules maps weapon kinds onto the Water and North schools.
 */
using System;

namespace PRIRONOR.Weapons.Progression
{
    internal struct MasteryGateState
    {
        internal readonly bool ElderDefeated;
        internal readonly bool BonemassDefeated;
        internal readonly bool YagluthDefeated;
        internal readonly bool QueenDefeated;
        internal MasteryGateState(bool elder, bool bonemass, bool yagluth, bool queen)
        {
            ElderDefeated = elder;
            BonemassDefeated = bonemass;
            YagluthDefeated = yagluth;
            QueenDefeated = queen;
        }
    }
    /// <summary>
    /// Trial progress read by GateCap: troll and seeker kill counts compared with TrialKills, and
    /// whether a boss finishing blow was recorded.
    /// </summary>
    internal struct MasteryTrialState
    {
        internal readonly int Trolls;
        internal readonly int Seekers;
        internal readonly bool BossFinisher;
        internal MasteryTrialState(int trolls, int seekers, bool bossFinisher)
        {
            Trolls = trolls;
            Seekers = seekers;
            BossFinisher = bossFinisher;
        }
    }

    internal static class MasteryLadderRules
    {
        internal const int MaximumRank = 7;
        internal const int SaintRank = 4;
        internal const int KingRank = 5;
        internal const int EmperorRank = 6;
        internal const int GodRank = 7;
        internal const int TrialKills = 3;
        internal const string TrollPrefab = "Troll";
        internal const string SeekerPrefab = "SeekerBrute";
        internal const int FirstKillExperience = 25;
        internal const int LegacyMaximumRank = 10;
        /// <summary>
        /// Cumulative experience per legacy rank 0..10, fed to MigrateExperience.
        /// </summary>
        internal static readonly int[] LegacyMeleeThresholds = { 0, 300, 1500, 6000, 20000, 65000, 160000, 260000, 400000, 600000, 900000 };
        internal static readonly int[] LegacyTenRankThresholds = { 0, 60, 300, 950, 2400, 5400, 11000, 19000, 31000, 48000, 72000 };

        /// <summary>
        /// Cumulative experience for ranks 0..7. Values must stay ascending, because RankOn keeps
        /// the last threshold met.
        /// </summary>
        private static readonly int[] Thresholds = { 0, 100, 500, 2500, 9000, 25000, 60000, 120000 };
        internal static int MaximumExperience { get { return Thresholds[MaximumRank]; } }

        internal static int Clamp(int rank)
        {
            return Math.Max(0, Math.Min(MaximumRank, rank));
        }

        internal static int MinimumExperience(int rank)
        {
            return Thresholds[Clamp(rank)];
        }

        internal static int NextThreshold(int rank)
        {
            return Thresholds[Math.Min(MaximumRank, Clamp(rank) + 1)];
        }

        internal static int Rank(int experience)
        {
            return RankOn(Thresholds, experience);
        }

        internal static float ProgressToNextRank(int experience, int rank)
        {
            rank = Clamp(rank);
            if (rank >= MaximumRank)
            {
                return 1f;
            }
            int minimum = MinimumExperience(rank);
            int next = NextThreshold(rank);
            // Fraction of the current rank's span: 1500 experience at rank 2 gives (1500 - 500) /
            // (2500 - 500) = 0.5. The result is clamped to 0..1 when experience and rank disagree.
            return Math.Max(0f, Math.Min(1f, (experience - minimum) / (float)Math.Max(1, next - minimum)));
        }

        internal static int Add(int experience, int amount)
        {
            int current = Math.Max(0, Math.Min(MaximumExperience, experience));
            int grant = Math.Max(0, Math.Min(MaximumExperience, amount));
            // Comparing against MaximumExperience - grant avoids int overflow. For example, 119950
            // is not below 120000 - 100 = 119900, so adding 100 saturates at 120000.
            return current < MaximumExperience - grant ? current + grant : MaximumExperience;
        }

        internal static int GateCap(MasteryGateState gates, MasteryTrialState trials, int granted)
        {
            // Without the first gate, ranks cap at 3. Each step needs all earlier ones: Elder plus
            // three trolls gives 4, Bonemass gives 5, Yagluth plus three seekers gives 6, and the
            // Queen plus a boss finisher gives 7.
            int cap = 3;
            if (gates.ElderDefeated && trials.Trolls >= TrialKills)
            {
                cap = SaintRank;
                if (gates.BonemassDefeated)
                {
                    cap = KingRank;
                    if (gates.YagluthDefeated && trials.Seekers >= TrialKills)
                    {
                        cap = EmperorRank;
                        if (gates.QueenDefeated && trials.BossFinisher)
                        {
                            cap = GodRank;
                        }
                    }
                }
            }
            // A granted rank can only raise the cap, never lower it; granted 6 with no gates met
            // caps at 6.
            return Math.Max(cap, Clamp(granted));
        }

        internal static int GatedRank(int experience, MasteryGateState gates, MasteryTrialState trials, int granted)
        {
            // For example, 30000 experience is rank 5, but with the Elder down and only two trolls
            // killed the result is 3.
            return Math.Min(Rank(experience), GateCap(gates, trials, granted));
        }

        internal static bool WaitingForGate(int experience, int gatedRank)
        {
            return gatedRank < MaximumRank && Rank(experience) > gatedRank;
        }

        internal static MasteryTrial TrialFor(string prefabName, bool boss)
        {
            // A boss kill counts as the boss trial whatever its prefab. Otherwise only exact
            // ordinal matches on Troll or SeekerBrute count.
            if (boss)
            {
                return MasteryTrial.Boss;
            }
            if (string.Equals(prefabName, TrollPrefab, StringComparison.Ordinal))
            {
                return MasteryTrial.Troll;
            }
            if (string.Equals(prefabName, SeekerPrefab, StringComparison.Ordinal))
            {
                return MasteryTrial.Seeker;
            }
            return MasteryTrial.None;
        }

        internal static int LegacyRank(int rank, int required)
        {
            rank = Clamp(rank);
            int completed = Clamp(required);
            // Maps onto the ten-rank legacy scale. Ranks up to the completed gate stay as they
            // are, except 7, which becomes 10; higher ranks are stretched over the remaining
            // legacy ranks. For example, rank 5 with required 3 gives 3 + round(2 * 7 / 4 = 3.5) =
            // 7. The divisor is never zero, since this branch needs completed < 7.
            return rank <= completed ? (rank == MaximumRank ? LegacyMaximumRank : rank) :
                completed + (int)Math.Round((rank - completed) * (LegacyMaximumRank - completed) / (double)(MaximumRank - completed), MidpointRounding.AwayFromZero);
        }

        internal static int SchoolShare(int amount)
        {
            // Thirty percent, midpoint away from zero, at least 1 for positive input: 10 gives 3,
            // 5 gives 2 and 1 gives 1.
            return amount <= 0 ? 0 : Math.Max(1, (int)Math.Round(amount * 0.3, MidpointRounding.AwayFromZero));
        }

        internal static int MigrateExperience(int legacyExperience, int[] legacyThresholds, out int keptRank)
        {
            if (legacyThresholds == null || legacyThresholds.Length < 2)
            {
                throw new ArgumentNullException("legacyThresholds");
            }
            int legacyMaximum = legacyThresholds[legacyThresholds.Length - 1];
            int bounded = Math.Max(0, Math.Min(legacyMaximum, legacyExperience));
            int oldRank = RankOn(legacyThresholds, bounded);
            keptRank = Clamp(oldRank);
            if (oldRank >= MaximumRank)
            {
                return MaximumExperience;
            }
            int oldMinimum = legacyThresholds[oldRank];
            int oldNext = legacyThresholds[oldRank + 1];
            double progress = (bounded - oldMinimum) / (double)Math.Max(1, oldNext - oldMinimum);
            int minimum = MinimumExperience(keptRank);
            int span = NextThreshold(keptRank) - minimum;
            // Keeps the position within the rank. With LegacyMeleeThresholds, 3750 is rank 2,
            // halfway from 1500 to 6000, so it becomes 500 + 2000 * 0.5 = 1500. Capping one below
            // the next threshold keeps the result's rank equal to keptRank.
            return Math.Min(NextThreshold(keptRank) - 1, minimum + (int)(span * progress));
        }

        private static int RankOn(int[] thresholds, int experience)
        {
            // Scans every threshold and keeps the highest index met, so experience below
            // thresholds[1], including negative values, stays rank 0.
            int rank = 0;
            for (int index = 1; index < thresholds.Length; index++)
            {
                if (experience >= thresholds[index])
                {
                    rank = index;
                }
            }
            return rank;
        }
    }

    internal static class WeaponSchoolRules
    {
        internal const int OutnumberedEnemies = 3;
        internal const float OutnumberedRadius = 8f;
        internal const int OutnumberedWeaponFeat = 6;
        internal const int OutnumberedSchoolFeat = 5;
        internal const float WaterSaintReflect = 0.20f;
        internal const int BossBlowSchoolFeat = 5;
        internal const double NorthSwitchSeconds = 3d;

        /// <summary>
        /// Four percent per North rank: rank 5 gives 0.20 and rank 7 gives 0.28.
        /// </summary>
        internal static float NorthSwitchDiscount(int northRank)
        {
            return 0.04f * MasteryLadderRules.Clamp(northRank);
        }

        internal static bool Outnumbered(int nearbyEnemies)
        {
            return nearbyEnemies >= OutnumberedEnemies;
        }

        internal static bool WaterSaint(int waterRank)
        {
            return waterRank >= MasteryLadderRules.SaintRank;
        }

        /// <summary>
        /// Spears and polearms belong to the Water school; every other kind, including unlisted
        /// values, falls to North.
        /// </summary>
        internal static SwordStyle SchoolFor(WeaponMasteryKind kind)
        {
            switch (kind)
            {
                case WeaponMasteryKind.Spears:
                case WeaponMasteryKind.Polearms:
                    return SwordStyle.Water;
                default:
                    return SwordStyle.North;
            }
        }
    }
}
