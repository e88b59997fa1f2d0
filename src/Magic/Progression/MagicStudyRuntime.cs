/*
 * Drives the study of a spell the player does not know yet, through the observe, experiment and
 * theorize phases. Useful casts feed observe and, when the cast fits, experiment; meditation time
 * in Tick feeds theorize. Progress for the active target is loaded into a shared three-slot
 * buffer, advanced by MagicStudyRules and saved in Commit. Commit also announces a newly opened
 * phase, or, once the rules report Done, teaches the spell and clears the study. The previous
 * cast's school and time are kept in memory to recognise fusion pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Meditation;

namespace PRIRONOR.Magic.Progression
{
    internal static class MagicStudyRuntime
    {
        // Meditation advances theorizing in steps of one second.
        private const float TheorizeStep = 1f;

        /// <summary>
        /// Progress per phase, indexed by MagicStudyPhase value. It is reloaded from custom data
        /// before each advance, so it reflects the current target's stored progress.
        /// </summary>
        private static readonly float[] Progress = new float[3];
        /// <summary>
        /// Starts far in the past, so the first cast measures a large gap to the one before it.
        /// </summary>
        private static float _lastCastAt = -100f;
        private static MagicSchool _lastSchool;
        /// <summary>
        /// Meditation time gathered since the last theorize step.
        /// </summary>
        private static float _theorizeClock;

        // A study target the player already knows is dropped silently.
        internal static MagicSpellDefinition ActiveSpell(Player player)
        {
            string id = player != null ? MagicStudyRules.Active(player.m_customData) : null;
            if (id == null || !MagicSpellCatalog.TryGet(id, out MagicSpellDefinition spell)) return null;
            if (!MagicSpellKnowledge.Knows(player, spell)) return spell;
            MagicStudyRules.SetActive(player.m_customData, null);
            MagicStudyRules.Forget(player.m_customData, id);
            return null;
        }

        /// <summary>
        /// Asks the rules for this school's intuition target, passing a rank lookup for each
        /// school, this school's affinity grade and a check of what the player already knows.
        /// </summary>
        internal static MagicSpellDefinition Target(Player player, MagicSchool school)
        {
            return player == null ? null : MagicStudyRules.IntuitionTarget(
                school,
                MagicSpellCatalog.All,
                s => MagicProgressionRuntime.GetRank(player, s),
                MagicProgressionRuntime.GetAffinityGrade(player, school),
                s => MagicSpellKnowledge.Knows(player, s));
        }

        /// <summary>
        /// Clears the caller's list and refills it with every catalog spell whose fusion is
        /// available to the player. The list is left empty when the player is null.
        /// </summary>
        internal static void Fusions(Player player, List<MagicSpellDefinition> into)
        {
            into.Clear();
            if (player == null) return;
            MagicSpellDefinition[] all = MagicSpellCatalog.All;
            for (int i = 0; i < all.Length; i++)
                if (MagicStudyRules.FusionAvailable(all[i], s => MagicProgressionRuntime.GetRank(player, s), s => MagicProgressionRuntime.GetAffinityGrade(player, s), s => MagicSpellKnowledge.Knows(player, s)))
                    into.Add(all[i]);
        }

        internal static void Stop(Player player)
        {
            if (player == null || MagicStudyRules.Active(player.m_customData) == null) return;
            MagicStudyRules.SetActive(player.m_customData, null);
            player.Message(MessageHud.MessageType.TopLeft, Tr.Get("magic_study_stopped"));
        }

        /// <summary>
        /// Known spells are ignored. Choosing replaces any active target without calling Forget, so
        /// the earlier target's saved progress stays stored.
        /// </summary>
        internal static void Choose(Player player, MagicSpellDefinition spell)
        {
            if (player == null || spell == null || MagicSpellKnowledge.Knows(player, spell)) return;
            MagicStudyRules.SetActive(player.m_customData, spell.Id);
            player.Message(MessageHud.MessageType.TopLeft, Tr.Format("magic_study_started", Tr.Get(spell.DisplayNameKey)));
        }

        /// <summary>
        /// When the player or spell is null, a null custom data or id is passed through to Load.
        /// </summary>
        internal static void LoadProgress(Player player, MagicSpellDefinition spell, float[] into)
        {
            MagicStudyRules.Load(player?.m_customData, spell?.Id, into);
        }

        /// <summary>
        /// Every useful cast with a non-null spell updates the last school and time, even when no
        /// study is active. Fusion timing is therefore measured between consecutive useful casts.
        /// </summary>
        internal static void OnUsefulCast(Player player, MagicSpellDefinition cast)
        {
            if (cast == null) return;
            // Captured before overwritten: the second half of a fusion is only meaningful
            // relative to the cast that immediately preceded it.
            float now = Time.time;
            float since = now - _lastCastAt;
            MagicSchool previous = _lastSchool;
            _lastSchool = cast.School;
            _lastCastAt = now;

            MagicSpellDefinition target = ActiveSpell(player);
            // Only a cast that the rules count as feeding the target goes any further.
            if (target == null || !MagicStudyRules.Feeds(target, cast)) return;

            MagicStudyRules.Load(player.m_customData, target.Id, Progress);

            // Observe is tried first, and experiment only when observe did not advance. For a
            // fusion target, the cast must complete a pair with the previous cast's school within
            // the measured gap; otherwise the cast's rank is compared with the target's.
            bool advanced = MagicStudyRules.Advance(Progress, target.RequiredRank, MagicStudyPhase.Observe, 1f);
            bool tryPhase = MagicStudyRules.IsFusion(target)
                ? MagicStudyRules.IsFusionPair(target, previous, since, cast.School)
                : MagicStudyRules.CountsAsExperiment(cast.RequiredRank, target.RequiredRank);
            if (!advanced && tryPhase)
                advanced = MagicStudyRules.Advance(Progress, target.RequiredRank, MagicStudyPhase.Experiment, 1f);

            // Progress is saved only when some phase advanced.
            if (advanced) Commit(player, target);
        }

        internal static void Tick(Player player, float dt)
        {
            // Leaving meditation, or having no player, resets the clock, so partial seconds are
            // discarded.
            if (player == null || !MagicMeditationController.Active) { _theorizeClock = 0f; return; }
            _theorizeClock += dt;
            if (_theorizeClock < TheorizeStep) return;
            // The whole accrued time is credited, which can be more than one second after a long
            // frame.
            float accrued = _theorizeClock;
            _theorizeClock = 0f;

            MagicSpellDefinition target = ActiveSpell(player);
            if (target == null) return;
            MagicStudyRules.Load(player.m_customData, target.Id, Progress);
            if (!MagicStudyRules.Advance(Progress, target.RequiredRank, MagicStudyPhase.Theorize, accrued)) return;

            // Progress[2] is the theorize slot. For example, with 61 seconds theorized after a
            // 1.5-second step, 61/30 floors to 2 and 59.5/30 floors to 1, so a message reports 61
            // over the required seconds as a percentage.
            float needed = Progress[2];
            float required = MagicStudyRules.TheorizeSeconds(target.RequiredRank);
            // Reports progress only when it crosses a 30-second mark.
            if (needed < required && Mathf.FloorToInt(needed / 30f) != Mathf.FloorToInt((needed - accrued) / 30f))
                player.Message(MessageHud.MessageType.TopLeft, Tr.Format("magic_study_theorizing", Tr.Get(target.DisplayNameKey), Mathf.RoundToInt(needed / required * 100f)));
            Commit(player, target);
        }

        /// <summary>
        /// Saves first, so progress persists even if learning fails. When the phase check returns
        /// Done, Learn must succeed before the study is cleared, its progress forgotten, the
        /// chronicle recorded and the player notified. If Learn fails, progress stays saved and the
        /// target stays active.
        /// </summary>
        private static void Commit(Player player, MagicSpellDefinition target)
        {
            MagicStudyRules.Save(player.m_customData, target.Id, Progress);
            MagicStudyPhase open = MagicStudyRules.Phase(Progress, target.RequiredRank);
            if (open != MagicStudyPhase.Done)
            {
                // Notice only when the next phase has just opened and holds no progress yet.
                if (Progress[(int)open] <= 0f)
                {
                    // The message key ends with the open phase's numeric value.
                    player.Message(MessageHud.MessageType.Center, Tr.Get("magic_study_phase_" + ((int)open).ToString()));
                    player.m_skillLevelupEffects?.Create(player.GetHeadPoint(), player.transform.rotation, player.transform, 1f, -1);
                }
                return;
            }
            if (!MagicSpellKnowledge.Learn(player, target)) return;
            MagicStudyRules.SetActive(player.m_customData, null);
            MagicStudyRules.Forget(player.m_customData, target.Id);
            MagicLearningController.RecordSpellLearned(player, target, MagicStudyRules.IsFusion(target) ? "chronicle_spell_fused" : "chronicle_spell_studied");
            player.m_skillLevelupEffects?.Create(player.GetHeadPoint(), player.transform.rotation, player.transform, 1f, -1);
            player.Message(MessageHud.MessageType.Center, Tr.Format("magic_study_learned", Tr.Get(target.DisplayNameKey)));
        }
    }
}
