/*
 * Works out a school's rank progression from persisted values passed in by the runtime. Evaluate
 * starts from the stored rank, capped at the highest rank among the school's spells, and moves up
 * one rank at a time. Each step must pass practice, the defeat milestone for rank 1, gates and
 * trials, and mana reserve, in that order. The first failed check stops the walk, and its blocker
 * is returned in a MagicProgressionStatus along with the numbers behind it. Negative defeats and
 * non-finite reserve or practice values count as zero instead of raising errors.
 */
using System;
using System.Collections.Generic;
namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure school progression state; runtime code supplies persisted values.</summary>
    public struct MagicProgressionStatus
    {
        /// <summary>
        /// A read-only snapshot whose values are set only through the constructor.
        /// </summary>
        public int CurrentRank { get; private set; }
        public int MaximumRank { get; private set; }
        /// <summary>
        /// NextRank and PracticeSpellRank are -1 once the school is at its maximum rank.
        /// </summary>
        public int NextRank { get; private set; }
        public int PracticeSpellRank { get; private set; }
        public float CurrentPractice { get; private set; }
        public float RequiredPractice { get; private set; }
        public int CurrentDefeats { get; private set; }
        /// <summary>
        /// RequiredDefeats is nonzero only when the evaluated step is rank 1, and it is reported as
        /// 0 under a gate blocker.
        /// </summary>
        public int RequiredDefeats { get; private set; }
        /// <summary>
        /// This value is nonzero only under the ManaReserve blocker or in the unblocked next-rank
        /// preview.
        /// </summary>
        public float RequiredReserve { get; private set; }
        public MagicProgressionBlocker Blocker { get; private set; }

        public MagicProgressionStatus(int currentRank, int maximumRank, int nextRank, int practiceSpellRank,
            float currentPractice, float requiredPractice, int currentDefeats, int requiredDefeats,
            float requiredReserve, MagicProgressionBlocker blocker)
        {
            CurrentRank = currentRank; MaximumRank = maximumRank; NextRank = nextRank; PracticeSpellRank = practiceSpellRank;
            CurrentPractice = currentPractice; RequiredPractice = requiredPractice;
            CurrentDefeats = currentDefeats; RequiredDefeats = requiredDefeats;
            RequiredReserve = requiredReserve; Blocker = blocker;
        }
    }

    /// <summary>Rules for school rank progression.</summary>
    public static class MagicProgressionRules
    {
        /// <summary>
        /// Indexed by target rank, so reaching rank 3 needs 2600 practice and rank 0 needs none.
        /// </summary>
        static readonly int[] PracticeThresholds = { 0,150,550,2600,5000,12000,15000 };
        /// <summary>
        /// Minimum mana reserve per target rank; ranks 1 and 2 need none.
        /// </summary>
        static readonly float[] ReserveThresholds = { 0f,0f,0f,40f,55f,70f,85f };
        /// <summary>
        /// Defeats needed for rank 1, required only for the four foundation schools that have an
        /// offensive rank-0 spell.
        /// </summary>
        const int IntermediateDefeatRequirement = 25;
        /// <summary>
        /// Mana cost per practice point in PracticeAward.
        /// </summary>
        public const float ManaPerPractice = 10f;

        /// <summary>
        /// Out-of-range ranks clamp to 0..6, so a target of 9 reads the rank 6 entries.
        /// </summary>
        public static int PracticeRequired(int targetRank) { return PracticeThresholds[ClampRank(targetRank)]; }
        public static float ReserveRequired(int targetRank) { return ReserveThresholds[ClampRank(targetRank)]; }

        /// <summary>
        /// Highest RequiredRank among spells whose primary or secondary school is this school; 0
        /// when the list is null or no spell matches.
        /// </summary>
        public static int MaximumRank(MagicSchool school, IReadOnlyList<MagicSpellDefinition> spells)
        {
            int max = 0;
            if (null == spells) return max;
            for (int i = 0; i < spells.Count; i++)
            {
                MagicSpellDefinition spell = spells[i];
                if (null != spell && BelongsToSchool(spell, school)) max = Math.Max(max, (int)spell.RequiredRank);
            }
            return max;
        }

        public static bool RequiresDefeatsForIntermediate(MagicSchool school, IReadOnlyList<MagicSpellDefinition> spells)
        {
            // True only for Fire, Water, Wind or Earth when the school has an offensive rank-0
            // spell.
            if (!MagicLearningRules.CanUseDefeatMilestones(school) || null == spells) return false;
            for (int i = 0; i < spells.Count; i++)
            {
                MagicSpellDefinition spell = spells[i];
                if (null != spell && BelongsToSchool(spell, school) && 0 == (int)spell.RequiredRank && SpellRole.Offensive == spell.Role) return true;
            }
            return false;
        }

        /// <summary>Practice attaches to the highest-rank school spell below the target.</summary>
        public static int PracticeSpellRank(MagicSchool school, IReadOnlyList<MagicSpellDefinition> spells, int targetRank)
        {
            // Spells qualify up to one rank below the target; e.g. for rank 3, spells of rank 2 or
            // lower qualify and the highest of them is chosen.
            int target = ClampRank(targetRank - 1), bestRank = -1, firstRank = int.MaxValue;
            if (null == spells) return -1;
            for (int i = 0; i < spells.Count; i++)
            {
                MagicSpellDefinition spell = spells[i];
                if (null == spell || !BelongsToSchool(spell, school)) continue;
                int rank = (int)spell.RequiredRank;
                if (rank < firstRank) firstRank = rank;
                if (rank <= target && rank > bestRank) bestRank = rank;
            }
            // If every school spell lies above that limit, the lowest spell rank is used instead;
            // -1 means the school has no spells at all.
            return bestRank >= 0 ? bestRank : (firstRank != int.MaxValue ? firstRank : -1);
        }

        /// <summary>Evaluate every locked rank transition in order.</summary>
        public static MagicProgressionStatus Evaluate(MagicSchool school, IReadOnlyList<MagicSpellDefinition> spells,
            float[] practiceBySpellRank, int defeats, int storedRank, float reserve, MagicWorldGates gates, MagicSchoolTrials trials)
        {
            // The stored rank is clamped to 0..6 and then lowered to the school's highest spell
            // rank if it is above it.
            int maximum = MaximumRank(school, spells), rank = Math.Min(maximum, ClampRank(storedRank));
            // Computed once but checked only on the step to rank 1.
            int requiredDefeats = RequiresDefeatsForIntermediate(school, spells) ? IntermediateDefeatRequirement : 0;
            defeats = Math.Max(0, defeats);
            reserve = IsFiniteNonNegative(reserve) ? reserve : 0f;
            // Every step whose checks pass is committed, so one call can advance several ranks.
            for (int next = rank + 1; next <= maximum; next++)
            {
                int practiceRank = PracticeSpellRank(school, spells, next);
                // Practice is summed from the practice spell's rank upward; e.g. practice rank 2
                // adds entries 2 through the end of the array.
                float needed = PracticeRequired(next), actual = SumPractice(practiceBySpellRank, practiceRank);
                // Practice is checked first, so a shortfall in practice is reported even if gates
                // or reserve would also fail.
                if (practiceRank < 0 || actual < needed)
                    return Status(rank, maximum, next, practiceRank, actual, needed, defeats, next == 1 ? requiredDefeats : 0, 0f, MagicProgressionBlocker.Practice);
                // The defeat milestone applies only to the step from rank 0 to rank 1.
                if (next == 1 && defeats < requiredDefeats)
                    return Status(rank, maximum, next, practiceRank, actual, needed, defeats, requiredDefeats, 0f, MagicProgressionBlocker.Defeats);
                // Gates and trials are checked before reserve, and any blocker other than None
                // from MagicGateRules is returned unchanged.
                MagicProgressionBlocker gate = MagicGateRules.Missing(next, gates, trials);
                if (MagicProgressionBlocker.None != gate)
                    return Status(rank, maximum, next, practiceRank, actual, needed, defeats, 0, 0f, gate);
                float requiredReserve = ReserveRequired(next);
                // Reserve must reach the rank's threshold; e.g. rank 4 needs 55.
                if (reserve < requiredReserve)
                    return Status(rank, maximum, next, practiceRank, actual, needed, defeats, 0, requiredReserve, MagicProgressionBlocker.ManaReserve);
                rank = next;
            }
            // At the maximum rank the status carries -1 for next and practice ranks and zero
            // requirements.
            if (rank >= maximum)
                return Status(rank, maximum, -1, -1, 0f, 0f, defeats, 0, 0f, MagicProgressionBlocker.MaximumSchoolRank);
            int future = rank + 1, futurePractice = PracticeSpellRank(school, spells, future);
            return Status(rank, maximum, future, futurePractice, SumPractice(practiceBySpellRank, futurePractice), PracticeRequired(future),
                defeats, future == 1 ? requiredDefeats : 0, ReserveRequired(future), MagicProgressionBlocker.None);
        }

        /// <summary>
        /// Practice must be strictly positive and finite.
        /// </summary>
        public static bool IsValidPractice(float value) { return value > 0f && IsFiniteNonNegative(value); }

        /// <summary>Practice grows from useful casts, never from mere failed gestures.</summary>
        public static float PracticeAward(bool usefulEffectConfirmed, SpellRole role, float baseManaCost)
        {
            // Casts without a confirmed useful effect award nothing.
            if (!usefulEffectConfirmed) return 0f;
            // NaN, infinite or negative costs count as 0, which still earns the .5 minimum on the
            // next line.
            float cost = float.IsNaN(baseManaCost) || float.IsInfinity(baseManaCost) ? 0f : Math.Max(0f, baseManaCost);
            // Example: a 25 mana spell awards 2.5 points, and a utility spell gets half of that,
            // 1.25.
            float award = Math.Max(.5f, cost / ManaPerPractice);
            return SpellRole.Utility == role ? award * .5f : award;
        }

        static MagicProgressionStatus Status(int currentRank, int maximumRank, int nextRank, int practiceSpellRank,
            float currentPractice, float requiredPractice, int currentDefeats, int requiredDefeats, float requiredReserve,
            MagicProgressionBlocker blocker)
        {
            return new MagicProgressionStatus(currentRank, maximumRank, nextRank, practiceSpellRank,
                currentPractice, requiredPractice, currentDefeats, requiredDefeats, requiredReserve, blocker);
        }

        static bool BelongsToSchool(MagicSpellDefinition spell, MagicSchool school)
        {
            // This is a nullable comparison, so a spell with no secondary school matches only
            // through its primary school.
            return spell.School == school || spell.SecondarySchool == school;
        }

        static float SumPractice(float[] practiceBySpellRank, int startRank)
        {
            // A null array or an out-of-range start sums to 0.
            if (null == practiceBySpellRank || startRank < 0 || startRank >= practiceBySpellRank.Length) return 0f;
            float sum = 0f;
            for (int i = startRank; i < practiceBySpellRank.Length; i++)
            {
                float practice = practiceBySpellRank[i];
                // NaN, infinite or negative entries are skipped, not treated as errors.
                if (IsFiniteNonNegative(practice)) sum += practice;
            }
            return sum;
        }

        static int ClampRank(int rank) { return Math.Max(0, Math.Min(6, rank)); }
        static bool IsFiniteNonNegative(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f; }
    }
}
