/*
 * Turns the local player's useful casts, spell kills, assists, boss sightings and spent reserve
 * into stored progression in the player's custom data: mastery uses, school affinity, practice,
 * defeats, trials and reserve/control skill experience. Each path that stores practice, trials or
 * reserve experience ends in RefreshRanks, either directly or through RecordVictory. RefreshRanks
 * re-evaluates every school, stores the resulting ranks and raises rank-up notices and chronicle
 * entries. The getters read the same stored data. Recent school use is timestamped in memory so
 * later assists can be credited to the schools that were actually used.
 */
using System;
using System.Globalization;
using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Meditation;
using PRIRONOR.Magic.Persistence;
using PRIRONOR.Magic.Presentation.Hud;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Icons;

namespace PRIRONOR.Magic.Progression
{
    // Local player only: feeds school practice, ranks, affinity, defeats and reserve skill experience.
    internal static class MagicProgressionRuntime
    {
        /// <summary>
        /// Size of LastSchoolUse. School enum values are used directly as indexes into it, so Note
        /// and RecordAssist skip any value at or beyond this count.
        /// </summary>
        private const int SchoolCount = 9;
        /// <summary>
        /// Iteration order for the per-school passes in GetBestRank, RefreshRanks,
        /// RecordBossWitness and RecordAssist.
        /// </summary>
        private static readonly MagicSchool[] Schools = new[]
        {
            MagicSchool.Fire,
            MagicSchool.Water,
            MagicSchool.Wind,
            MagicSchool.Earth,
            MagicSchool.Gravity,
            MagicSchool.Healing,
            MagicSchool.Detox,
            MagicSchool.Barrier,
            MagicSchool.Summoning
        };
        /// <summary>
        /// Scratch buffer of practice per spell rank. LoadPracticeBySpellRank refills it before
        /// each Evaluate, so its contents hold only until the next GetStatus or RefreshRanks call
        /// overwrites them.
        /// </summary>
        private static readonly float[] PracticeBuffer = new float[7];
        /// <summary>
        /// Holds the Time.timeAsDouble of each school's last useful cast, indexed by enum value. It
        /// lives only in memory, so a school not used this session keeps its initial 0.
        /// </summary>
        private static readonly double[] LastSchoolUse = new double[SchoolCount];

        /// <summary>
        /// A secondary school that equals the primary is skipped, so one cast cannot credit the
        /// same school twice for affinity or practice.
        /// </summary>
        public static void RecordUsefulCast(Player player, MagicSpellDefinition spell)
        {
            // Only the local player with custom data is tracked; casts by any other player return
            // here.
            if (!player || player != Player.m_localPlayer || player.m_customData == null || spell == null) return;
            NoteSchoolUse(spell);
            MagicSpellMasteryRules.AddUse(player.m_customData, spell);
            AddAffinity(player, spell.School, spell);
            MagicStudyRuntime.OnUsefulCast(player, spell);
            if (spell.SecondarySchool.HasValue && spell.SecondarySchool.Value != spell.School)
                AddAffinity(player, spell.SecondarySchool.Value, spell);
            // The award is computed once and given in full to the primary school and to any
            // distinct secondary school; it is not split between them. AddPractice returns the
            // amount actually added, and that amount is what gets logged under "s:" plus the spell
            // id.
            float awarded = MagicProgressionRules.PracticeAward(true, spell.Role, spell.ManaCost);
            float added = MagicProgressionStore.AddPractice(player.m_customData, spell.School, (int)spell.RequiredRank, awarded);
            MagicPracticeLog.Add(player.m_customData, spell.School, "s:" + spell.Id, added);
            if (spell.SecondarySchool.HasValue && spell.SecondarySchool.Value != spell.School)
            {
                added = MagicProgressionStore.AddPractice(player.m_customData, spell.SecondarySchool.Value, (int)spell.RequiredRank, awarded);
                MagicPracticeLog.Add(player.m_customData, spell.SecondarySchool.Value, "s:" + spell.Id, added);
            }
            // Runs after practice is stored, so this cast's practice can lift a rank right away.
            RefreshRanks(player);
        }

        /// <summary>
        /// Credits a spell kill to the spell's school or schools: it raises the defeat count, then
        /// records trial progress and any first-victory practice.
        /// </summary>
        public static void RecordDefeat(Player player, MagicSpellDefinition spell, Character target)
        {
            // Only a hostile, untamed, non-player target that is dead or at 0.01 health or less
            // counts, and only for the local player.
            if (!player || player != Player.m_localPlayer || player.m_customData == null || spell == null || target == null || (!target.IsDead() && target.GetHealth() > 0.01f) || target is Player || target.IsTamed() || !BaseAI.IsEnemy(player, target)) return;
            MagicSpellDefinition[] catalog = MagicSpellCatalog.All;
            MagicProgressionStore.RecordDefeat(player.m_customData, spell.School, catalog);
            if (spell.SecondarySchool.HasValue && spell.SecondarySchool.Value != spell.School)
                MagicProgressionStore.RecordDefeat(player.m_customData, spell.SecondarySchool.Value, catalog);
            // This method does not call RefreshRanks itself. Ranks refresh through RecordVictory,
            // and only when that call reports a change.
            RecordVictory(player, spell.School, spell.RequiredRank, target);
            if (spell.SecondarySchool.HasValue && spell.SecondarySchool.Value != spell.School)
                RecordVictory(player, spell.SecondarySchool.Value, spell.RequiredRank, target);
        }

        /// <summary>
        /// Converts spent reserve into skill experience. Zero, negative, NaN or infinite amounts
        /// are ignored, and so is every call while the reserve skill type is None.
        /// </summary>
        public static void RecordReserveExperience(Player player, float spent)
        {
            if (!player || player != Player.m_localPlayer || spent <= 0f || float.IsNaN(spent) || float.IsInfinity(spent) || MagicReserveSkill.Reserve == Skills.SkillType.None) return;
            // Reserve gets a fifth of the spent amount and control a tenth; spending 50 raises
            // reserve by 10 and control by 5.
            player.RaiseSkill(MagicReserveSkill.Reserve, spent / 5f);
            if (MagicReserveSkill.Control != Skills.SkillType.None)
                player.RaiseSkill(MagicReserveSkill.Control, spent / 10f);
            // The reserve skill level is an input to Evaluate, so ranks are rechecked after it
            // rises.
            RefreshRanks(player);
        }

        /// <summary>
        /// Grades affinity before and after adding the points that the spell's required rank is
        /// worth, both times against the school's stored rank. The new grade is announced only when
        /// it is higher.
        /// </summary>
        private static void AddAffinity(Player player, MagicSchool school, MagicSpellDefinition spell)
        {
            int rank = MagicProgressionStore.GetStoredRank(player.m_customData, school);
            int before = MagicAffinityRules.Grade(MagicAffinityRules.Points(player.m_customData, school), rank);
            int after = MagicAffinityRules.Grade(MagicAffinityRules.Add(player.m_customData, school, MagicAffinityRules.PointsFor(spell.RequiredRank)), rank);
            if (after > before)
                AnnounceAffinity(player, school, after);
        }

        /// <summary>
        /// Records a chronicle entry whose arguments are unresolved "$mtmagic_" tokens, then plays
        /// the level-up effect if one is set and shows a centered message built from translated
        /// text. The event id uses the enum name, for example "magic.affinity.Fire.2".
        /// </summary>
        private static void AnnounceAffinity(Player player, MagicSchool school, int grade)
        {
            string schoolKey = "$mtmagic_school_" + school.ToString().ToLowerInvariant();
            string gradeKey = "$mtmagic_magic_affinity_grade_" + grade.ToString(CultureInfo.InvariantCulture);
            RecordChronicle(player, "magic.affinity." + school + "." + grade, "chronicle_affinity_grade", schoolKey, gradeKey);
            player.m_skillLevelupEffects?.Create(player.GetHeadPoint(), player.transform.rotation, player.transform, 1f, -1);
            player.Message(MessageHud.MessageType.Center, Tr.Format("magic_affinity_reached", Tr.Get("school_" + school.ToString().ToLowerInvariant()), Tr.Get("magic_affinity_grade_" + grade.ToString(CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Grades the stored affinity points against the stored rank; returns 0 without a player or
        /// custom data.
        /// </summary>
        public static int GetAffinityGrade(Player player, MagicSchool school)
        {
            return player == null || player.m_customData == null
                ? 0
                : MagicAffinityRules.Grade(MagicAffinityRules.Points(player.m_customData, school), GetRank(player, school));
        }

        public static int GetAffinityPoints(Player player, MagicSchool school)
        {
            return player == null ? 0 : MagicAffinityRules.Points(player.m_customData, school);
        }

        /// <summary>
        /// Converts the spell's recorded use count into a mastery fraction, scaled by the spell's
        /// required rank. Returns 0 without a player or spell.
        /// </summary>
        public static float GetSpellMastery(Player player, MagicSpellDefinition spell)
        {
            return player == null || spell == null
                ? 0f
                : MagicSpellMasteryRules.Fraction(MagicSpellMasteryRules.Uses(player.m_customData, spell.Id), spell.RequiredRank);
        }

        public static int GetRank(Player player, MagicSchool school)
        {
            return player == null || player.m_customData == null
                ? 0
                : MagicProgressionStore.GetStoredRank(player.m_customData, school);
        }

        /// <summary>
        /// Returns the highest stored rank across the nine schools, or 0 when no school is ranked
        /// or the player is null.
        /// </summary>
        public static int GetBestRank(Player player)
        {
            int best = 0;
            for (int i = 0; i < Schools.Length; i++)
            {
                int rank = GetRank(player, Schools[i]);
                if (rank > best) best = rank;
            }
            return best;
        }

        /// <summary>
        /// Evaluates a school without storing anything, using the stored rank as an input. Unlike
        /// RefreshRanks, it does not require the local player.
        /// </summary>
        public static MagicProgressionStatus GetStatus(Player player, MagicSchool school)
        {
            if (player == null || player.m_customData == null) return default(MagicProgressionStatus);
            // Fills the shared PracticeBuffer, which Evaluate then reads.
            MagicProgressionStore.LoadPracticeBySpellRank(player.m_customData, school, PracticeBuffer);
            float reserve = MagicReserveSkill.Reserve == Skills.SkillType.None ? 0f : player.GetSkillLevel(MagicReserveSkill.Reserve);
            return MagicProgressionRules.Evaluate(
                school,
                MagicSpellCatalog.All,
                PracticeBuffer,
                MagicProgressionStore.GetDefeats(player.m_customData, school),
                MagicProgressionStore.GetStoredRank(player.m_customData, school),
                reserve,
                WorldGates(),
                MagicTrialStore.Load(player.m_customData, school));
        }

        /// <summary>
        /// For each school, evaluates practice, defeats, stored rank, reserve level, world gates
        /// and trials. The rank Evaluate returns overwrites the stored one, and any increase is
        /// announced.
        /// </summary>
        public static void RefreshRanks(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData == null) return;
            float reserve = MagicReserveSkill.Reserve == Skills.SkillType.None ? 0f : player.GetSkillLevel(MagicReserveSkill.Reserve);
            MagicWorldGates gates = WorldGates();
            MagicSpellDefinition[] catalog = MagicSpellCatalog.All;
            for (int i = 0; i < Schools.Length; i++)
            {
                MagicSchool school = Schools[i];
                // Read before the store is updated so that an increase can be detected below.
                int previous = MagicProgressionStore.GetStoredRank(player.m_customData, school);
                MagicProgressionStore.LoadPracticeBySpellRank(player.m_customData, school, PracticeBuffer);
                MagicProgressionStatus status = MagicProgressionRules.Evaluate(
                    school,
                    catalog,
                    PracticeBuffer,
                    MagicProgressionStore.GetDefeats(player.m_customData, school),
                    MagicProgressionStore.GetStoredRank(player.m_customData, school),
                    reserve,
                    gates,
                    MagicTrialStore.Load(player.m_customData, school));
                MagicProgressionStore.SetStoredRank(player.m_customData, school, status.CurrentRank);
                // Shows at most one rank-up notice per school per refresh, and it shows the final
                // rank even when several ranks were gained at once.
                if (status.CurrentRank > previous)
                    PRIRONOR.Foundation.Public.Presentation.RankUpNotice.Show(
                        MagicRankIcons.Icon(school, status.CurrentRank),
                        Tr.Get("magic_rank_" + status.CurrentRank.ToString(CultureInfo.InvariantCulture)),
                        Tr.Get("school_" + school.ToString().ToLowerInvariant()));
                // Adds one chronicle entry per rank crossed: going from 1 to 3 records ranks 2 and
                // 3, while the notice above shows only 3. Nothing is recorded when the rank stayed
                // the same or fell.
                for (int rank = previous + 1; rank <= status.CurrentRank; rank++)
                {
                    string schoolKey = "$mtmagic_school_" + school.ToString().ToLowerInvariant();
                    string rankKey = "$mtmagic_magic_rank_" + rank.ToString(CultureInfo.InvariantCulture);
                    RecordChronicle(player, "magic.school." + school + "." + rank, "chronicle_school_rank", schoolKey, rankKey);
                }
            }
            // Runs after every school's rank is stored, so the plugin's rank cache sees the final
            // values, when a plugin instance exists.
            MTMagicPlugin.Current?.RefreshRankCache(player);
        }

        /// <summary>
        /// The entry is recorded only when both the journal chronicle registry and its service are
        /// available; otherwise it is dropped.
        /// </summary>
        private static void RecordChronicle(Player player, string eventId, string textKey, params string[] arguments)
        {
            if (MTFoundationPlugin.TryGetJournalChronicle(out var registry) && registry.TryGet(out var service))
                service.Record(player.GetPlayerID(), eventId, textKey, arguments);
        }

        /// <summary>
        /// Snapshots four world global keys into the gates that Evaluate uses. Without a ZoneSystem
        /// instance the default gates are returned.
        /// </summary>
        internal static MagicWorldGates WorldGates()
        {
            ZoneSystem zone = ZoneSystem.instance;
            return zone == null ? default : new MagicWorldGates(
                zone.GetGlobalKey("defeated_gdking"),
                zone.GetGlobalKey("defeated_bonemass"),
                zone.GetGlobalKey("defeated_goblinking"),
                zone.GetGlobalKey("defeated_queen"));
        }

        public static MagicSchoolTrials GetTrials(Player player, MagicSchool school)
        {
            return player == null ? default : MagicTrialStore.Load(player.m_customData, school);
        }

        /// <summary>
        /// Timestamps both schools, even when the secondary school is the same as the primary.
        /// </summary>
        private static void NoteSchoolUse(MagicSpellDefinition spell)
        {
            Note(spell.School);
            if (spell.SecondarySchool.HasValue) Note(spell.SecondarySchool.Value);
        }

        private static void Note(MagicSchool school)
        {
            // The school's enum value is its array index; out-of-range values are skipped.
            int i = (int)school;
            if (i >= 0 && i < SchoolCount) LastSchoolUse[i] = Time.timeAsDouble;
        }

        /// <summary>
        /// Records trial progress for this target. The first time this school defeats this prefab,
        /// it also adds 25 practice at the given rank, logged under "v:" plus the prefab name.
        /// Ranks refresh only if either step changed something.
        /// </summary>
        private static void RecordVictory(Player player, MagicSchool school, MagicRank spellRank, Character target)
        {
            if (player == null || player.m_customData == null || target == null) return;
            string prefab = Utils.GetPrefabName(target.gameObject);
            // TrialFor maps the target's prefab name and boss flag to the trial it satisfies.
            bool changed = MagicTrialStore.Record(player.m_customData, school, MagicGateRules.TrialFor(prefab, target.IsBoss()));
            if (MagicTrialStore.RecordFirstVictory(player.m_customData, school, prefab))
            {
                float a = MagicProgressionStore.AddPractice(player.m_customData, school, (int)spellRank, 25f);
                MagicPracticeLog.Add(player.m_customData, school, "v:" + prefab, a);
                // Practice counts as a change only when the store actually added some.
                changed |= a > 0f;
            }
            if (changed) RefreshRanks(player);
        }

        /// <summary>
        /// Records the Boss trial for every school at once, regardless of which schools were used.
        /// </summary>
        internal static void RecordBossWitness(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData == null) return;
            bool changed = false;
            for (int i = 0; i < Schools.Length; i++)
                changed |= MagicTrialStore.Record(player.m_customData, Schools[i], MagicTrial.Boss);
            if (changed) RefreshRanks(player);
        }

        // Credits a victory to each school the player used recently, when that use counts as an assist on this target.
        internal static void RecordAssist(Player player, Character target)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData == null) return;
            if (target == null || target is Player || target.IsTamed() || !BaseAI.IsEnemy(player, target)) return;
            // Distance and current time are computed once, then checked against each school's
            // last-use timestamp in CountsAsAssist.
            float distance = Vector3.Distance(player.transform.position, target.transform.position);
            double now = Time.timeAsDouble;
            for (int i = 0; i < Schools.Length; i++)
            {
                MagicSchool school = Schools[i];
                int s = (int)school;
                if (s < 0 || s >= SchoolCount) continue;
                if (!MagicGateRules.CountsAsAssist(school, LastSchoolUse[s], now, distance)) continue;
                // An assist has no spell, so the school's current stored rank is passed as the
                // spell rank for any first-victory practice.
                RecordVictory(player, school, (MagicRank)MagicProgressionStore.GetStoredRank(player.m_customData, school), target);
            }
        }
    }
}
