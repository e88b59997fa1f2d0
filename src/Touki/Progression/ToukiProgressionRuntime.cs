/*
 * Drives nightly Touki progression. A SetSleeping prefix and postfix pair times each sleep and,
 * after a long enough sleep ends, calls ConsolidateAfterSleep, while the damage and death patches
 * feed training effort. Consolidation turns the day's effort, cut for missed nights and raised by
 * Rested, into trained stamina, awakening progress or a level rise. It stamps the rest time and
 * world UID in the player's custom data, which spaces rests by a minimum interval and ties them to
 * one world. ConsolidateMagicalRest grants stamina and awakening effort but never assimilates
 * levels.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    internal static class ToukiSleepPatch
    {
        /// <summary>
        /// Holds when the current sleep began; the entry is removed as soon as sleep ends.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, SleepSession> Sessions = new();

        private sealed class SleepSession
        {
            public float StartedAt = -1f;
        }

        private static void Prefix(Player __instance, bool sleep, out bool __state)
        {
            // __state records whether the player was already asleep, so a repeated sleep=true does
            // not restart the timer and the postfix sees a real wake-up.
            __state = __instance != null && __instance.IsSleeping();
            if (__instance == null || __instance != Player.m_localPlayer || !sleep || __state) return;

            Sessions.GetValue(__instance, _ => new SleepSession()).StartedAt = Time.time;
        }

        private static void Postfix(Player __instance, bool sleep, bool __state)
        {
            // Acts only on a change from sleeping to awake for the local player.
            if (__instance == null || __instance != Player.m_localPlayer || sleep || !__state) return;
            if (!Sessions.TryGetValue(__instance, out var session)) return;

            var slept = Time.time - session.StartedAt;
            Sessions.Remove(__instance);

            // The session is already removed, so short naps and dying in bed simply yield nothing.
            if (slept < ToukiRestConfig.MinimumSleepSeconds || __instance.IsDead()) return;

            ToukiProgressionRuntime.ConsolidateAfterSleep(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class ToukiHitObserverPatch
    {
        private static void Prefix(Character __instance, HitData hit) => ToukiTrainingEffort.ObserveHit(__instance, hit);
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class ToukiHuntEffortPatch
    {
        /// <summary>
        /// Reads the private m_lastHit field to learn who dealt the killing blow.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static void Postfix(Character __instance)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance == null || __instance is Player || __instance.IsTamed()) return;
            var hit = LastHit(__instance);
            // Only the local player's physical-skill kills of non-player, untamed enemies add hunt
            // effort, sized by the victim's maximum health.
            if (hit == null || hit.GetAttacker() != player || !ToukiBodyReader.IsPhysicalSkill(hit.m_skill) || !BaseAI.IsEnemy(player, __instance)) return;
            ToukiTrainingEffort.Add(player, ToukiMilestoneRules.HuntEffort(__instance.GetMaxHealth()), ToukiEffortSource.Hunt);
        }
    }

    internal static class ToukiProgressionRuntime
    {
        private const string RestTimeKey = "PRIRONOR.Touki.v2.Progress.LastRestTime";
        private const string RestWorldKey = "PRIRONOR.Touki.v2.Progress.LastRestWorld";
        /// <summary>
        /// Stable hash of the Rested status effect name, used to test for the buff.
        /// </summary>
        private static readonly int RestedHash = StringExtensionMethods.GetStableHashCode("Rested");

        public static void ConsolidateAfterSleep(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.m_customData is null || ZNet.instance == null) return;
            var now = ZNet.instance.GetTimeSeconds();
            // A non-positive world time, or a rest too soon after the last one in the same world,
            // does nothing and keeps the day's effort.
            if (now <= 0d || !RestIntervalElapsed(player, now)) return;

            var dayLength = ToukiRestConfig.DayLengthSeconds;
            var nightPenalty = ToukiProgressionRules.SleepPenalty(MissedNights(player, now, dayLength),
                ToukiRestConfig.EffortPenaltyPerNight);
            var training = ToukiProgressionStore.DailyEffort(player.m_customData) * nightPenalty;

            // The stamp is written before the outcome is known, so a blocked level rise still uses
            // up this interval's rest.
            player.m_customData[RestTimeKey] = now.ToString("0", CultureInfo.InvariantCulture);
            player.m_customData[RestWorldKey] = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            ToukiMilestoneStore.ClearSources(player.m_customData);

            var body = ToukiBodyReader.Read(player);
            var rested = ((Character)player).GetSEMan() != null && ((Character)player).GetSEMan().HaveStatusEffect(RestedHash);
            var staminaGain = ToukiProgressionRules.NightlyStaminaGain(training,
                ToukiProgressionStore.TrainedStamina(player.m_customData), ToukiConfig.TrainedStaminaMaximum,
                ToukiConfig.EffortPerStaminaPoint, rested ? ToukiRestConfig.RestedMultiplier : 1f);
            ToukiProgressionStore.AddTrainedStamina(player.m_customData, staminaGain, ToukiConfig.TrainedStaminaMaximum);
            ToukiBodyNotes.RecordRest(player.m_customData, body, staminaGain);
            ToukiBodyBenefits.Invalidate();

            // Before awakening, the night only feeds awakening effort: daily effort is cleared and
            // no level logic runs.
            if (!ToukiState.IsAwakenedFor(player))
            {
                ToukiProgressionStore.ConsolidateAwakeningEffort(player.m_customData, ToukiProgressionRules.IsBodyPrepared(body.Total, ToukiConfig.BodyMinimum), nightPenalty * (rested ? ToukiRestConfig.RestedMultiplier : 1f));
                if (ToukiProgressionStore.TryAwaken(player.m_customData, body.Total, ToukiConfig.BodyMinimum, ToukiConfig.AwakeningEffort))
                {
                    ToukiState.SetAwakened(player, true);
                    ToukiState.SetLevel(player, 1);
                    player.Message(MessageHud.MessageType.TopLeft, Localization.Tr.Value("touki_awakened_by_training"));
                    ToukiRankUpNotice.Show(player, 1);
                    ToukiBodyNotes.Add(player.m_customData, "body_note_awakened");
                    RecordChronicle(player, "touki.awakened", "chronicle_awakened");
                }
                ToukiProgressionStore.ClearDailyEffort(player.m_customData);
                return;
            }

            // The cap comes from Dominion, body level and boss milestones. The penalized,
            // Rested-scaled effort replaces the stored daily effort before AssimilateNight decides
            // any level gain.
            var possible = PossibleLevel(player, body.Total);
            var effortTotal = training * (rested ? ToukiRestConfig.RestedMultiplier : 1f);
            ToukiProgressionStore.SetDailyEffort(player.m_customData, effortTotal);
            var result = ToukiProgressionStore.AssimilateNight(player.m_customData, possible,
                ToukiConfig.MinimumAssimilationEffort, ToukiConfig.RestFromLevel,
                ToukiConfig.LevelsPerNight, ToukiConfig.EffortPerExtraLevel);

            if (result.LevelIncreased)
            {
                ToukiState.SetLevel(player, result.CurrentLevel);
                ToukiBodyNotes.Add(player.m_customData, "body_note_touki_grew");
                player.Message(MessageHud.MessageType.TopLeft, Localization.Tr.Value("touki_level_grew_after_rest"));
                ToukiRankUpNotice.Show(player, result.CurrentLevel);
                RecordChronicle(player, "touki.level." + result.CurrentLevel, "chronicle_level", result.CurrentLevel.ToString(CultureInfo.InvariantCulture));
            }
            else if (result.Blocker == ToukiAssimilationBlocker.InsufficientEffort)
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.Tr.Value("touki_rest_needs_more_effort"));
            }
            else if (result.Blocker == ToukiAssimilationBlocker.AssimilationCooldown)
            {
                player.Message(MessageHud.MessageType.TopLeft, Localization.Tr.Value("touki_rest_needs_recovery_night"));
            }
        }

        internal static bool ConsolidateMagicalRest(Player player, float factor)
        {
            // NaN, infinite and non-positive factors are refused; the factor is later clamped to
            // at most 1, so it can only lower gains.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || player.m_customData is null ||
                ZNet.instance == null || float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f) return false;
            var now = ZNet.instance.GetTimeSeconds();
            if (now <= 0d) return false;
            var dayLength = ToukiRestConfig.DayLengthSeconds;
            var nightPenalty = ToukiProgressionRules.SleepPenalty(MissedNights(player, now, dayLength), ToukiRestConfig.EffortPenaltyPerNight);
            var training = ToukiProgressionStore.DailyEffort(player.m_customData) * nightPenalty;
            var hasRested = ((Character)player).GetSEMan() != null && ((Character)player).GetSEMan().HaveStatusEffect(RestedHash);
            var staminaGain = ToukiProgressionRules.NightlyStaminaGain(training,
                ToukiProgressionStore.TrainedStamina(player.m_customData), ToukiConfig.TrainedStaminaMaximum,
                ToukiConfig.EffortPerStaminaPoint, Mathf.Clamp01(factor) * (hasRested ? ToukiRestConfig.RestedMultiplier : 1f));
            ToukiProgressionStore.AddTrainedStamina(player.m_customData, staminaGain, ToukiConfig.TrainedStaminaMaximum);
            var body = ToukiBodyReader.Read(player).Total;
            // There is no rest-interval check here and no level assimilation; daily effort is
            // cleared and the rest stamp written, so later sleeps count from this moment.
            ToukiProgressionStore.ConsolidateAwakeningEffort(player.m_customData, ToukiProgressionRules.IsBodyPrepared(body, ToukiConfig.BodyMinimum), nightPenalty * Mathf.Clamp01(factor) * (hasRested ? ToukiRestConfig.RestedMultiplier : 1f));
            ToukiProgressionStore.ClearDailyEffort(player.m_customData);
            player.m_customData[RestTimeKey] = now.ToString("0", CultureInfo.InvariantCulture);
            player.m_customData[RestWorldKey] = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            return true;
        }

        public static int PossibleLevel(Player player, float bodyLevel)
        {
            if (player == null || player.m_customData is null) return 1;
            // Without custom data the result is level 1.
            return ToukiProgressionRules.PossibleLevel(player.GetSkillLevel(ToukiSkill.Dominion), bodyLevel, Milestones(player));
        }

        public static ToukiMilestones Milestones(Player player)
        {
            // Each milestone is a world global key for a defeated boss; with no ZoneSystem all are
            // false.
            var zone = ZoneSystem.instance;
            return new ToukiMilestones
            {
                ElderDefeated = zone != null && zone.GetGlobalKey("defeated_gdking"),
                BonemassDefeated = zone != null && zone.GetGlobalKey("defeated_bonemass"),
                YagluthDefeated = zone != null && zone.GetGlobalKey("defeated_goblinking"),
                QueenDefeated = zone != null && zone.GetGlobalKey("defeated_queen")
            };
        }

        private static void RecordChronicle(Player player, string eventId, string textKey, params string[] arguments)
        {
            // When the journal registry or chronicle is unavailable, the event is silently not
            // recorded.
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetJournalChronicle(out var registry) &&
                registry.TryGet(out var chronicle))
            {
                chronicle.Record(player.GetPlayerID(), eventId, textKey, arguments);
            }
        }

        private static bool RestIntervalElapsed(Player player, double now)
        {
            var dayLength = ToukiRestConfig.DayLengthSeconds;
            var currentWorld = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            // A missing, other-world, unparsable or future stamp counts as elapsed, so the first
            // rest in a world passes this check.
            if (!player.m_customData.TryGetValue(RestWorldKey, out var registeredWorld) ||
                registeredWorld != currentWorld ||
                !player.m_customData.TryGetValue(RestTimeKey, out var registered) ||
                !double.TryParse(registered, NumberStyles.Float, CultureInfo.InvariantCulture, out var previous) ||
                double.IsNaN(previous) || double.IsInfinity(previous) || previous > now) return true;
            // Example: with an 1800 s day and a minimum of 1 day, a rest 1200 s after the previous
            // one is refused.
            return now - previous >= dayLength * ToukiRestConfig.MinimumRestIntervalDays;
        }

        internal static int NightsWithoutSleep(Player player)
        {
            // Zero whenever insomnia is disabled or there is no network instance.
            if (ToukiRestConfig.InsomniaEnabled && player != null && ZNet.instance != null)
            {
                return MissedNights(player, ZNet.instance.GetTimeSeconds(), ToukiRestConfig.DayLengthSeconds);
            }
            return 0;
        }

        private static int MissedNights(Player player, double now, float dayLength)
        {
            var currentWorld = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            // Unlike RestIntervalElapsed, a missing or invalid stamp here means zero missed
            // nights, so no penalty applies before the first recorded rest.
            if (!player.m_customData.TryGetValue(RestWorldKey, out var world) || world != currentWorld ||
                !player.m_customData.TryGetValue(RestTimeKey, out var registered) ||
                !double.TryParse(registered, NumberStyles.Float, CultureInfo.InvariantCulture, out var previous) ||
                double.IsNaN(previous) || double.IsInfinity(previous) || previous > now || dayLength <= 0f) return 0;
            return ToukiRestRules.MissedNights(now - previous, dayLength, ToukiRestConfig.GraceNights, ToukiRestConfig.InsomniaEnabled);
        }
    }
}
