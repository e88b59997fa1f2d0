/*
 * Runs the spell-study workflow. One active study spell id is stored, and each spell keeps
 * progress for the observe, experiment and theorize phases as comma-separated floats. Targets come
 * from intuition, which picks the lowest-rank unknown spell of a school, or from fusion, which
 * needs two schools mastered together. Callers are expected to Load progress into a float array,
 * call Advance only for the phase that Phase reports, and then Save. The array is indexed by the
 * phase's numeric value, so it needs at least three entries in enum order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Magic.Definitions
{
    public static class MagicStudyRules
    {
        public const int MinAffinityGrade = 2;
        public const MagicRank MaxIntuitionRank = MagicRank.Emperor;
        private const string ActiveKey = "PRIRONOR.Magic.Study.Active";
        private const string ProgressPrefix = "PRIRONOR.Magic.Study.";
        public const float FusionPairSeconds = 4f;

        /// <summary>
        /// Requirements grow with the target rank, which is clamped to 0..6. For a rank 2 target,
        /// observe needs 20, experiment needs 11 and theorize needs 120 seconds.
        /// </summary>
        public static float ObserveNeeded(MagicRank target) { return 10f + 5f * Rank(target); }
        public static float ExperimentNeeded(MagicRank target) { return 5f + 3f * Rank(target); }
        public static float TheorizeSeconds(MagicRank target) { return 60f + 30f * Rank(target); }

        public static float Needed(MagicStudyPhase phase, MagicRank target)
        {
            switch (phase)
            {
                case MagicStudyPhase.Observe: return ObserveNeeded(target);
                case MagicStudyPhase.Experiment: return ExperimentNeeded(target);
                case MagicStudyPhase.Theorize: return TheorizeSeconds(target);
                // Any phase other than the three counted ones, such as Done, needs nothing.
                default: return 0f;
            }
        }

        /// Casting at Rank-1 or above counts as a rendering prepared against the gap.
        /// Everything below the appropriate level is just repetition without learning.
        public static bool CountsAsExperiment(MagicRank cast, MagicRank target)
        {
            // For a rank 0 target, the lower bound is clamped to 0, so any cast counts.
            return Rank(cast) >= Math.Max(0, Rank(target) - 1);
        }

        /// The lowest Rank spell for a school the player has not yet rendered,
        /// provided the prerequisites are already mastered.
        public static MagicSpellDefinition IntuitionTarget(
            MagicSchool school,
            IReadOnlyList<MagicSpellDefinition> catalog,
            Func<MagicSchool, int> rankOf,
            int affinityGrade,
            Func<MagicSpellDefinition, bool> knows)
        {
            // With an affinity grade below 2, no intuition target is offered.
            if (catalog == null || rankOf == null || knows == null || affinityGrade < MinAffinityGrade) { return null; }
            // The school's current rank is capped at the numeric value of Emperor.
            int ceiling = Math.Min(rankOf(school), (int)MaxIntuitionRank);
            MagicSpellDefinition target = null;
            for (int i = 0; i < catalog.Count; i++)
            {
                MagicSpellDefinition spell = catalog[i];
                // Spells from other schools, gravity-scroll spells and null catalog entries are
                // never intuition targets.
                if (spell == null || spell.School != school || spell.LearningSource == MagicLearningSource.GravityScroll) { continue; }
                if (IsFusion(spell)) { continue; }
                int r = (int)spell.RequiredRank;
                if (r > ceiling) { continue; }
                // Where a spell has a secondary school, the player's rank in that school must also
                // reach the spell's rank.
                if (spell.SecondarySchool.HasValue && rankOf(spell.SecondarySchool.Value) < r) { continue; }
                if (knows(spell)) { continue; }
                // The strict comparison keeps the earliest catalog entry among spells that share
                // the lowest rank.
                if (target == null || r < (int)target.RequiredRank) { target = spell; }
            }
            return target;
        }

        public static bool IsFusion(MagicSpellDefinition spell)
        {
            return spell != null && spell.LearningSource == MagicLearningSource.Fusion;
        }

        /// A fused spell is intuited by combining its two schools, but only when the
        /// player masters both and already has the affinity to study it.
        public static bool FusionAvailable(
            MagicSpellDefinition spell,
            Func<MagicSchool, int> rankOf,
            Func<MagicSchool, int> affinityOf,
            Func<MagicSpellDefinition, bool> knows)
        {
            if (!IsFusion(spell) || spell.SecondarySchool == null || rankOf == null || affinityOf == null || knows == null) { return false; }
            MagicSchool primary = spell.School;
            MagicSchool secondary = spell.SecondarySchool.Value;
            int required = (int)spell.RequiredRank;
            // Both schools must reach the spell's rank and have at least the minimum affinity, and
            // the spell must not be known yet.
            return rankOf(primary) >= required && rankOf(secondary) >= required
                && affinityOf(primary) >= MinAffinityGrade && affinityOf(secondary) >= MinAffinityGrade && !knows(spell);
        }

        public static bool Feeds(MagicSpellDefinition study, MagicSpellDefinition cast)
        {
            if (study == null || cast == null) { return false; }
            // A cast of the same school always feeds the study. A fusion study is also fed by
            // casts of its secondary school, and by casts whose secondary school is the study's
            // primary school.
            if (cast.School == study.School) { return true; }
            return IsFusion(study) && study.SecondarySchool != null
                && (cast.School == study.SecondarySchool.Value
                    || (cast.SecondarySchool.HasValue && cast.SecondarySchool == study.School));
        }

        public static bool IsFusionPair(MagicSpellDefinition fusion, MagicSchool previous, float secondsSince, MagicSchool current)
        {
            // The window is inclusive from 0 to 4 seconds. Negative intervals are rejected.
            if (!IsFusion(fusion) || fusion.SecondarySchool == null || secondsSince < 0f || secondsSince > FusionPairSeconds) { return false; }
            MagicSchool primary = fusion.School;
            MagicSchool secondary = fusion.SecondarySchool.Value;
            // The two schools can be cast in either order.
            return (previous == primary && current == secondary) || (previous == secondary && current == primary);
        }

        public static string Active(IDictionary<string, string> data)
        {
            return data != null && data.TryGetValue(ActiveKey, out string id) && !string.IsNullOrEmpty(id) ? id : null;
        }

        public static void SetActive(IDictionary<string, string> data, string spellId)
        {
            if (data == null) { return; }
            // A null or empty id clears the active study instead of storing an empty value.
            if (string.IsNullOrEmpty(spellId)) { data.Remove(ActiveKey); return; }
            data[ActiveKey] = spellId;
        }

        public static void Load(IDictionary<string, string> data, string spellId, float[] progress)
        {
            // The array is zeroed first, so a spell with no saved entry never keeps stale values
            // from an earlier Load.
            for (int i = 0; i < progress.Length; i++) { progress[i] = 0f; }
            if (data == null || string.IsNullOrEmpty(spellId) || !data.TryGetValue(ProgressPrefix + spellId, out string raw) || raw == null) { return; }
            string[] parts = raw.Split(',');
            for (int i = 0; i < progress.Length && i < parts.Length; i++)
            {
                // Values that are unparsable, zero, negative, NaN or infinite stay 0. Missing
                // trailing parts also stay 0, and extra parts are ignored.
                if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v > 0f && !float.IsInfinity(v)) { progress[i] = v; }
            }
        }

        public static void Save(IDictionary<string, string> data, string spellId, float[] progress)
        {
            if (data == null || string.IsNullOrEmpty(spellId)) { return; }
            // Each value keeps at most two decimals, so 7.5 is saved as "7.5" and 120 as "120".
            // The array must not be null.
            data[ProgressPrefix + spellId] = string.Join(",", Array.ConvertAll(progress, v => v.ToString("0.##", CultureInfo.InvariantCulture)));
        }

        public static void Forget(IDictionary<string, string> data, string spellId)
        {
            if (data != null && !string.IsNullOrEmpty(spellId)) { data.Remove(ProgressPrefix + spellId); }
        }

        public static MagicStudyPhase Phase(float[] progress, MagicRank target)
        {
            for (int i = 0; i < 3; i++)
            {
                // The first phase below its requirement is the current one. Earlier phases must be
                // full before a later one can count.
                if (progress[i] < Needed((MagicStudyPhase)i, target)) { return (MagicStudyPhase)i; }
            }
            return MagicStudyPhase.Done;
        }

        public static bool Advance(float[] progress, MagicRank target, MagicStudyPhase phase, float amount)
        {
            // Amounts for a phase other than the current one are rejected, as are non-positive and
            // NaN amounts.
            if (amount <= 0f || float.IsNaN(amount) || Phase(progress, target) != phase) { return false; }
            int i = (int)phase;
            // Progress is clamped to the requirement, and any excess is lost rather than carried
            // over. With observe at 18 of 20, adding 5 leaves it at 20.
            progress[i] = Mathf.Min(Needed(phase, target), progress[i] + amount);
            return true;
        }

        /// <summary>
        /// Clamps rank to 0..6 for all requirement and comparison maths.
        /// </summary>
        private static int Rank(MagicRank rank) { return Mathf.Max(0, Mathf.Min(6, (int)rank)); }
    }
}
