/*
 * Carries ally cleanse and ally regeneration requests to the target player's client, and runs
 * spell effects for casters. Each RPC class registers once per ZRoutedRpc instance, and a
 * Game.Start postfix performs both registrations. Request sends a message to the target's peer,
 * and the handler always acts on the receiving client's own local player. SpellExecutor looks up
 * the effect in SpellEffectRegistry, builds a MagicCastContext with the computed power, runs the
 * effect with the talent capstone set, shows a timer for long grand spells and may schedule a
 * weaker echo.
 */
using System;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal static class MagicCleanseRpc
    {
        private const string RpcName = "MT_Magic_CleanseAlly";
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            // The stored router lets a new session's router be registered again while avoiding
            // duplicate registration on the same one.
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<int>(RpcName, OnCleanseRequest);
            _registeredRouter = router;
        }

        internal static bool Request(Player target, bool poisonOnly)
        {
            // Only remote players are valid targets; the caller's own player returns false.
            if (target == null || target == Player.m_localPlayer) return false;
            var router = ZRoutedRpc.instance;
            if (router == null) return false;
            MagicProfiler.CountRpc();
            // The flag is sent as an int, 1 for poison only and 0 otherwise. The target's UserID
            // selects the receiving peer.
            router.InvokeRoutedRPC(target.GetZDOID().UserID, RpcName, poisonOnly ? 1 : 0);
            return true;
        }

        private static void OnCleanseRequest(long sender, int poisonOnly)
        {
            var local = Player.m_localPlayer;
            if (local == null || local.IsDead()) return;
            // The sender id is not used; any nonzero value restricts the cleanse to poison.
            MagicCleansing.Cleanse(local, poisonOnly != 0);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class MagicCleanseRpcRegistrationPatch
    {
        private static void Postfix()
        {
            MagicCleanseRpc.Register();
            MagicRegenerationRpc.Register();
        }
    }

    internal static class MagicRegenerationRpc
    {
        private const string RpcName = "MT_Magic_RegenerationAlly";
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            var router = ZRoutedRpc.instance;
            // Same per-router registration rule as the cleanse RPC.
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<float, float>(RpcName, OnRequest);
            _registeredRouter = router;
        }

        internal static bool Request(Player target, float duration, float healingPerSecond)
        {
            if (target == null || target == Player.m_localPlayer ||
                !MagicRegenerationRules.IsValidEffect(duration, healingPerSecond)) return false;
            var router = ZRoutedRpc.instance;
            if (router == null) return false;
            MagicProfiler.CountRpc();
            router.InvokeRoutedRPC(target.GetZDOID().UserID, RpcName, duration, healingPerSecond);
            return true;
        }

        private static void OnRequest(long sender, float duration, float healingPerSecond)
        {
            var local = Player.m_localPlayer;
            if (local == null || local.IsDead()) return;
            MagicRegenerationExecutor.ApplyLocal(local, duration, healingPerSecond);
        }
    }

    /// <summary>Runs the registered effect of a spell for its caster, including sustained casts and echoes.</summary>
    public static class SpellExecutor
    {
        /// <summary>
        /// Runs one tick of a sustained spell with the given power, a charge of 1 and the school
        /// rank. A spell with no registered effect counts as success here, unlike in Execute.
        /// Passing first as true calls BeginSustain before the first tick, and EndSustained pairs
        /// with it.
        /// </summary>
        public static bool ExecuteSustained(Player player, MagicSpellDefinition spell, out bool effectDeferred,
            float power, bool first)
        {
            effectDeferred = false;
            // Players held by ChronosphereRpc cannot cast.
            if (player == null || player.IsDead() || spell == null || ChronosphereRpc.Holds(player)) return false;
            if (!SpellEffectRegistry.TryGet(spell.Id, out SpellEffect effect)) return true;
            if (first) SpellEffectRegistry.BeginSustain(spell.Id);
            var context = new MagicCastContext(power, 1f,
                MagicProgressionRuntime.GetRank(player, spell.School));
            SpellOutcome outcome = effect(player, spell, context);
            if (outcome == SpellOutcome.Failed) return false;
            // Any non-failed outcome other than Useful marks the effect as deferred.
            effectDeferred = outcome != SpellOutcome.Useful;
            return true;
        }

        public static void EndSustained(Player player, string spellId)
        {
            SpellEffectRegistry.EndSustain(spellId);
        }

        public static bool Execute(Player player, MagicSpellDefinition spell, float powerMultiplier = 1f)
        {
            return Execute(player, spell, out _, powerMultiplier);
        }

        public static bool Execute(Player player, MagicSpellDefinition spell, out bool effectDeferred,
            float powerMultiplier = 1f)
        {
            // A null spell falls back to school 0 for the rank lookup, and the inner overload then
            // returns false.
            return Execute(player, spell, out effectDeferred, powerMultiplier, 1f,
                MagicProgressionRuntime.GetRank(player, spell?.School ?? 0));
        }

        public static bool Execute(Player player, MagicSpellDefinition spell, out bool effectDeferred,
            float focusPower, float charge, int schoolRank)
        {
            return Execute(player, spell, out effectDeferred, focusPower, charge, schoolRank, null);
        }

        internal static bool Execute(Player player, MagicSpellDefinition spell, out bool effectDeferred,
            float focusPower, float charge, int schoolRank, Character supportTarget, float manaCostFactor = 0f,
            MagicTalentCast talent = null)
        {
            effectDeferred = false;
            if (player == null || player.IsDead() || spell == null || ChronosphereRpc.Holds(player)) return false;
            // A support target is allowed only for spells that MagicSupportTargetRules lists, and
            // only when the directed-target check accepts that target for this caster.
            if (supportTarget != null && (!MagicSupportTargetRules.Supports(spell.Id) ||
                !SupportParity.DirectedSupportTarget.Valid(player, supportTarget, spell))) return false;
            if (!SpellEffectRegistry.TryGet(spell.Id, out SpellEffect effect)) return false;
            float power = MagicPowerRules.CastPower(focusPower, charge, schoolRank);
            var context = new MagicCastContext(power, charge, schoolRank, supportTarget)
            { ManaCostFactor = manaCostFactor, TalentCast = talent,
              TalentRangeFactor = spell.School == MagicSchool.Gravity
                ? 1f
                : MagicTalentProvider.Instance.For(player, (int)spell.School).Range };
            // Non-sustained casts face the look direction first, so the cast follows the visible aim.
            if (!spell.Sustained) player.FaceLookDirection();
            var previousTalent = MagicTalentCapstone.Current;
            // The capstone is set only for the duration of the effect call and restored in
            // finally, so nested or throwing casts leave the previous value in place.
            MagicTalentCapstone.Current = talent;
            SpellOutcome outcome;
            try { outcome = effect(player, spell, context); }
            finally { MagicTalentCapstone.Current = previousTalent; }
            if (outcome == SpellOutcome.Failed) return false;
            // Commit runs only after a non-failed outcome.
            MagicTalentCapstone.Commit(talent);
            effectDeferred = outcome != SpellOutcome.Useful;
            // Only grand spells lasting at least 3 seconds show the power timer.
            if (MagicGrandSpellRules.IsGrand(spell.Id) && spell.Duration >= 3f)
                WorldStatusEffects.ShowPowerTimer(player, spell, spell.Duration);
            // The talent cast is cleared before the echo context is derived, so the echo does not
            // carry it.
            context.TalentCast = null;
            if (MagicPowerRules.HasEcho(spell, schoolRank, MagicTalentProvider.Instance.For(
                player, (int)spell.School).Echo))
                ScheduleEcho(player, spell, effect, context.WithPower(power * 0.6f));
            return true;
        }

        private static void ScheduleEcho(Player player, MagicSpellDefinition spell, SpellEffect effect,
            MagicCastContext echo)
        {
            // After 0.3 seconds the caster and any support target are checked again, since either
            // may have changed. The echo's outcome is ignored, and it runs without the capstone.
            MagicScheduler.After(0.3f, () =>
            {
                if (player == null || player.IsDead()) return;
                if (echo.HasSupportTarget && !SupportParity.DirectedSupportTarget.Valid(
                    player, echo.SupportTarget, spell)) return;
                effect(player, spell, echo);
            });
        }
    }
}
