/*
 * Tracks each player's Touki state: awakening and level persist as strings in the player's custom
 * data, the charge reserve lives in a runtime entry tied to the Player object, and remote players
 * are read from ZDO values the owning client publishes. View ownership tells local from remote, so
 * most getters either compute from local data or read the owner's published ZDO. TickRegeneration
 * refreshes capacity, restores or saves the charge and regenerates outside combat, while Spend
 * draws from the same reserve. A static constructor registers an adapter exposing the local player
 * to the shared resource registry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PRIRONOR.Touki.Aura;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Public;
using UnityEngine;

namespace PRIRONOR.Touki.Resources
{
    public static class ToukiState
    {
        /// <summary>
        /// Plain keys index the player's custom data; the hashed appearance keys index ZDO values
        /// that remote readers use.
        /// </summary>
        private const string AwakenedKey = "PRIRONOR.Touki.v2.Awakened";
        private const string LevelKey = "PRIRONOR.Touki.v2.Level";
        internal const string AppearanceLevelKey = "PRIRONOR.Touki.v2.AppearanceLevel";
        private static readonly int AppearanceLevelHash = StringExtensionMethods.GetStableHashCode(AppearanceLevelKey);
        private static readonly int AppearanceAwakeHash = StringExtensionMethods.GetStableHashCode("PRIRONOR.Touki.v2.AppearanceAwake");
        private const int DefaultLevel = 1;
        private const int MaximumLevel = 10;
        /// <summary>
        /// Weak keys let an entry be collected together with its Player, so no explicit cleanup is
        /// needed.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, RuntimeState> RuntimeByPlayer = new ConditionalWeakTable<Player, RuntimeState>();
        /// <summary>
        /// The view is captured when the entry is created; SavedCharge starts at -1 so the first
        /// save check always writes.
        /// </summary>
        private sealed class RuntimeState
        {
            internal ZNetView View;
            public float WarcryCooldownUntil;
            internal bool ChargeRestored;
            internal readonly ToukiReserve Reserve = new ToukiReserve();
            internal float SavedCharge = -1f;
        }

        /// <summary>
        /// Runs before any ToukiState member is first used, so the adapter is registered only once
        /// ToukiState has been touched.
        /// </summary>
        static ToukiState()
        {
            PRIRONOR.Foundation.Public.Resources.ToukiRegistry.Current =
                new ToukiResourceAdapter();
        }

        /// <summary>
        /// Answers for the local player only, forwarding to ToukiState and the step controller.
        /// </summary>
        private sealed class ToukiResourceAdapter :
            PRIRONOR.Foundation.Public.Resources.IToukiResource,
            PRIRONOR.Foundation.Public.Resources.IToukiAppearance
        {
            public bool IsMastered => UI.ToukiPalette.Mastered(Player.m_localPlayer);
            public string StepIconId => UI.ToukiPalette.Icon("touki_step", IsMastered);
            public string MantleIconId =>
                UI.ToukiPalette.Icon(IsMantleActive ? "touki_mantle_off" : "touki_mantle", IsMastered);
            public bool IsAwakened => ToukiState.IsAwakened;
            public bool IsMantleActive => ToukiState.IsMantleActive;
            public float CurrentCharge => ToukiState.Charge;
            public float MaxCharge => ToukiState.GetMaxCharge(Player.m_localPlayer);
            /// <summary>
            /// Tops up only while the mantle is active and never past capacity, returning what was
            /// added, e.g. charge 8 of 10 with 5 offered adds 2.
            /// </summary>
            public float RefillCharge(float amount)
            {
                Player player = Player.m_localPlayer;
                if (player == null || !ToukiState.IsMantleActive)
                    return 0f;
                float current = ToukiState.Charge;
                float max = ToukiState.GetMaxCharge(player);
                if (current >= max)
                    return 0f;
                float added = Mathf.Min(amount, max - current);
                ToukiState.SetCharge(current + added, player);
                return added;
            }
            public void ToggleMantle()
            {
            }
            public void ExecuteStep()
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return;
                PRIRONOR.Touki.Step.StepController.Execute(player);
            }
            public float StepCooldownFraction => PRIRONOR.Touki.Step.StepController.CooldownFraction;
            public float MantleCooldownFraction => ToukiState.MantleCooldownFraction;
            public bool IsStepVisible => PRIRONOR.Touki.Step.StepRules.IsStepVisible(IsAwakened, IsMantleActive, PRIRONOR.Touki.Step.StepConfig.WithoutMantle, PRIRONOR.Touki.Step.StepController.CooldownRemaining, PRIRONOR.Foundation.Public.Input.StepKeyClaims.IsClaimed());
            public bool CanExecuteStep => PRIRONOR.Touki.Step.StepRules.CanExecuteStep(IsAwakened, IsMantleActive, PRIRONOR.Touki.Step.StepConfig.WithoutMantle, PRIRONOR.Touki.Step.StepController.CooldownRemaining, PRIRONOR.Foundation.Public.Input.StepKeyClaims.IsClaimed());
        }

        public static bool IsAwakened
        {
            get => IsAwakenedFor(Player.m_localPlayer);
            set => SetAwakened(Player.m_localPlayer, value);
        }

        public static int Level
        {
            get => GetLevel(Player.m_localPlayer);
            set => SetLevel(Player.m_localPlayer, value);
        }

        public static bool IsMantleActive => IsMantleActiveFor(Player.m_localPlayer);

        public static float Charge => GetRuntime(Player.m_localPlayer)?.Reserve.Charge ?? 0f;

        public static float MantlePower => MantlePowerFor(Player.m_localPlayer);

        public static float MantlePowerFor(Player player)
        {
            if (!IsMantleActiveFor(player))
                return 0f;
            return ToukiMasteryRules.MantlePower(true, CombatLevelFor(player), true);
        }

        public static bool HasTouki => HasToukiFor(Player.m_localPlayer);

        public static bool HasToukiFor(Player player) => CombatLevelFor(player) > 0;

        public static int CombatLevel => CombatLevelFor(Player.m_localPlayer);

        /// <summary>
        /// Null gives 0. An unawakened player passes level 0 into the rule, and the armor-simulated
        /// level counts only for the local player.
        /// </summary>
        public static int CombatLevelFor(Player player)
        {
            if (player == null)
                return 0;
            bool awake = IsAwakenedFor(player);
            int simulated = player == Player.m_localPlayer ? SimulatedMkLevel : 0;
            return MkToukiRules.EffectiveLevel(awake, awake ? GetLevel(player) : 0, simulated);
        }

        /// <summary>
        /// Zero unless Mk armor is worn; otherwise derived from the armor's variant name.
        /// </summary>
        internal static int SimulatedMkLevel
        {
            get
            {
                var mk = PRIRONOR.Foundation.Public.Armor.MkRegistry.Current;
                if (mk == null || !mk.IsWearingArmor)
                    return 0;
                return MkToukiRules.SimulatedLevel(mk.VariantName);
            }
        }

        /// <summary>
        /// The local player computes visibility directly; a remote one reads the flag the owner
        /// writes in PublishAppearance.
        /// </summary>
        public static bool ShowsLayerFor(Player player)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return false;
            if (!IsRemote(state))
                return ShowsVisibleLayer(player);
            return state.View.GetZDO().GetBool(LayerVisibleHash, false);
        }

        /// <summary>
        /// Visible needs a living, awakened player with charge above 0.01; the local player wearing
        /// Mk armor never shows the layer.
        /// </summary>
        private static bool ShowsVisibleLayer(Player player) => ShowsLayer(player) && GetCharge(player) > 0.01f;

        private static bool ShowsLayer(Player player) =>
            player != null && !player.IsDead() && IsAwakenedFor(player) &&
            (player != Player.m_localPlayer || !WearingMk);

        /// <summary>
        /// Locally this means a living player with a positive combat level; remotely it is the
        /// badge the owner publishes.
        /// </summary>
        public static bool IsMantleActiveFor(Player player)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return false;
            if (!IsRemote(state))
                return IsPresent(player);
            return state.View.GetZDO().GetBool(MantleBadgeHash, false);
        }

        private static bool IsPresent(Player player) =>
            player != null && !player.IsDead() && HasToukiFor(player);

        internal static bool WearingMk
        {
            get
            {
                var mk = PRIRONOR.Foundation.Public.Armor.MkRegistry.Current;
                return mk != null && mk.IsWearingArmor;
            }
        }

        public static float GetCharge(Player player) => GetRuntime(player)?.Reserve.Charge ?? 0f;

        /// <summary>
        /// Remote players report a full 1 because their reserve is not tracked here; no capacity
        /// gives 0, otherwise charge over capacity, e.g. 15 of 60 gives 0.25.
        /// </summary>
        public static float BarrierFraction(Player player)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return 0f;
            if (IsRemote(state))
                return 1f;
            float capacity = GetMaxCharge(player);
            if (capacity <= 0f)
                return 0f;
            return Mathf.Clamp01(state.Reserve.Charge / capacity);
        }

        /// <summary>
        /// The cooldown is kept as an absolute Time.time deadline, so remaining time is the gap to
        /// it, floored at 0.
        /// </summary>
        public static float WarcryCooldownRemaining(Player player)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return 0f;
            return Mathf.Max(0f,
                state.WarcryCooldownUntil - Time.time);
        }

        public static void StartWarcryCooldown(Player player, float level)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return;
            state.WarcryCooldownUntil = Time.time + UniversalArtRules.WarcryCooldown(level);
        }

        /// <summary>
        /// Remote players use the published awake flag. Locally an explicit flag wins, with "1"
        /// meaning awake; without it, a stored level alone counts as awakened.
        /// </summary>
        public static bool IsAwakenedFor(Player player)
        {
            if (player == null || player.m_customData == null)
                return false;
            RuntimeState state = GetRuntime(player);
            if (IsRemote(state))
                return state.View.GetZDO().GetBool(AppearanceAwakeHash, false);
            if (player.m_customData.TryGetValue(AwakenedKey, out string value))
                return value == "1";
            return player.m_customData.ContainsKey(LevelKey);
        }

        public static void SetAwakened(Player player, bool awakened)
        {
            if (player == null || player.m_customData == null)
                return;
            player.m_customData[AwakenedKey] = awakened ? "1" : "0";
            ToukiBodyBenefits.Invalidate();
        }

        /// <summary>
        /// Results are clamped to 1..10, e.g. a stored "15" gives 10 and "0" gives 1, so a remote
        /// level published as 0 also reads as 1. A missing or unparsable local value falls back to
        /// the progression store, and null player or custom data gives 1.
        /// </summary>
        public static int GetLevel(Player player)
        {
            if (player == null || player.m_customData == null)
                return DefaultLevel;
            RuntimeState state = GetRuntime(player);
            if (IsRemote(state))
                return Mathf.Clamp(state.View.GetZDO().GetInt(AppearanceLevelHash, DefaultLevel), DefaultLevel, MaximumLevel);
            if (!player.m_customData.TryGetValue(LevelKey, out string value) ||
                !int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int level))
            {
                return ToukiProgressionStore.SavedLevel(player.m_customData);
            }
            return Mathf.Clamp(level, DefaultLevel, MaximumLevel);
        }

        /// <summary>
        /// Writes the clamped level to its own key and to the progression store, then invalidates
        /// body benefits so they follow the new level.
        /// </summary>
        public static void SetLevel(Player player, int level)
        {
            if (player == null || player.m_customData == null)
                return;
            int bounded = Mathf.Clamp(level, DefaultLevel, MaximumLevel);
            player.m_customData[LevelKey] = bounded.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            ToukiProgressionStore.SetSavedLevel(player.m_customData, bounded);
            ToukiBodyBenefits.Invalidate();
        }

        /// <summary>
        /// Capacity is 0 for the local player in Mk armor or for anyone without a positive combat
        /// level; otherwise it comes from the mantle capacity rule.
        /// </summary>
        public static float GetMaxCharge(Player player)
        {
            if (player == Player.m_localPlayer && WearingMk)
                return 0f;
            int combatLevel = CombatLevelFor(player);
            if (combatLevel <= 0)
                return 0f;
            return ToukiBodyApi.Capacity(combatLevel);
        }

        /// <summary>
        /// Capacity is refreshed first, so the new charge is set against the current maximum.
        /// </summary>
        public static void SetCharge(float amount, Player player)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return;
            state.Reserve.SetMax(GetMaxCharge(player));
            state.Reserve.SetCharge(amount);
        }

        public static void MarkHit(Player player)
        {
            if (player != null)
                LastHitAt[player.GetPlayerID()] = Time.time;
        }
        /// <summary>
        /// A hit within the last 8 seconds pauses regeneration, e.g. a hit at time 100 keeps it
        /// paused until 108. Hit times are keyed by player ID.
        /// </summary>
        public const float CombatCalmSeconds = 8f;
        private static readonly Dictionary<long, float> LastHitAt = new Dictionary<long, float>();

        private static bool InCombat(Player player) =>
            player != null && LastHitAt.TryGetValue(player.GetPlayerID(), out float last) &&
            Time.time - last < CombatCalmSeconds;

        /// <summary>
        /// Non-positive amounts succeed without touching the reserve. A refused spend returns
        /// false; an accepted one that empties the reserve also shows the exhaustion message.
        /// </summary>
        public static bool Spend(float amount, Player player)
        {
            if (amount <= 0f)
                return true;
            RuntimeState state = GetRuntime(player);
            if (state == null)
                return false;
            if (state.Reserve.Spend(amount, Time.time) == ToukiSpend.Refused)
                return false;
            if (state.Reserve.Charge <= 0f && amount > 0f)
                player.Message(MessageHud.MessageType.TopLeft, Tr.Value("touki_exhausted"));
            return true;
        }

        /// <summary>
        /// Scales costs by the registered magic control level, with the configured reduction
        /// clamped to 0..1.
        /// </summary>
        public static float CostMultiplier(Player player) =>
            MantleRules.CostMultiplier(ToukiMagicSupport.ControlLevel(player),
                Mathf.Clamp01(MantleConfig.ControlReduction.Value));

        /// <summary>
        /// Only the owning client of a living player regenerates. Capacity and the saved charge are
        /// synced every tick before the combat and presence checks, so saving continues while
        /// regeneration is paused.
        /// </summary>
        public static void TickRegeneration(Player player, float dt)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null || player.IsDead() || IsRemote(state))
                return;
            state.Reserve.SetMax(GetMaxCharge(player));
            RestoreOrSaveCharge(player, state);
            if (InCombat(player) || !IsPresent(player))
                return;
            // Sitting or lying in bed selects the resting rate; the mantle flag is passed as
            // false.
            state.Reserve.Regenerate(Time.time, dt,
                ToukiBodyApi.RegenPerSecond(state.Reserve.Max, CombatLevelFor(player),
                    player.IsSitting() || player.InBed(), false),
                MantleConfig.RegenDelay.Value);
        }

        public static float MantleCooldownFraction => 0f;

        /// <summary>
        /// Creates the entry lazily on first request, capturing the player's ZNetView at that
        /// moment.
        /// </summary>
        private static RuntimeState GetRuntime(Player player)
        {
            if (player == null)
                return null;
            return RuntimeByPlayer.GetValue(player,
                actor => new RuntimeState { View = actor.GetComponent<ZNetView>() });
        }

        private static readonly int LayerVisibleHash =
            StringExtensionMethods.GetStableHashCode(
                "PRIRONOR.Touki.v2.LayerVisible");

        internal const string MantleBadgeKey = "PRIRONOR.Touki.v2.MantleBadge";
        private static readonly int MantleBadgeHash =
            StringExtensionMethods.GetStableHashCode(MantleBadgeKey);

        /// <summary>
        /// Owner-only, and written only when the stored value changes.
        /// </summary>
        internal static void PublishEffectBadge(Player player, bool active)
        {
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(MantleBadgeHash, false) != active)
                zdo.Set(MantleBadgeHash, active);
        }

        /// <summary>
        /// Remote means a valid view this client does not own; a missing or invalid view counts as
        /// local.
        /// </summary>
        private static bool IsRemote(RuntimeState state) =>
            state != null && state.View != null && state.View.IsValid() && !state.View.IsOwner();

        /// <summary>
        /// Owner-only. Publishes awake state, level (0 when not awake), the badge, which needs no
        /// charge, and layer visibility, which also needs charge above 0.01; each key is written
        /// only when it changes.
        /// </summary>
        internal static void PublishAppearance(Player player)
        {
            RuntimeState state = GetRuntime(player);
            if (state == null || state.View == null || !state.View.IsValid() || !state.View.IsOwner())
                return;
            ZDO zdo = state.View.GetZDO();
            bool awake = IsAwakenedFor(player);
            int level = awake ? GetLevel(player) : 0;
            if (zdo.GetBool(AppearanceAwakeHash, false) != awake)
                zdo.Set(AppearanceAwakeHash, awake);
            if (zdo.GetInt(AppearanceLevelHash, 0) != level)
                zdo.Set(AppearanceLevelHash, level, false);
            PublishEffectBadge(player, ShowsLayer(player));
            bool visible = ShowsVisibleLayer(player);
            if (zdo.GetBool(LayerVisibleHash, false) != visible)
                zdo.Set(LayerVisibleHash, visible);
        }

        /// <summary>
        /// Does nothing until capacity is positive. On the first such call it loads the saved
        /// charge clamped to capacity, or fills to capacity when none parses. Afterwards it saves
        /// only when the charge moved at least 0.5 since the last save, or reached 0 from a
        /// positive saved value. Values keep one decimal, e.g. 12.34 is written as "12.3".
        /// </summary>
        private static void RestoreOrSaveCharge(Player player, RuntimeState state)
        {
            if (player.m_customData == null || state.Reserve.Max <= 0f)
                return;
            if (!state.ChargeRestored)
            {
                state.ChargeRestored = true;
                if (player.m_customData.TryGetValue(ChargeKey, out string text) &&
                    float.TryParse(text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float saved))
                    state.Reserve.SetCharge(Mathf.Clamp(saved, 0f, state.Reserve.Max));
                else
                    state.Reserve.SetCharge(state.Reserve.Max);
            }
            float current = state.Reserve.Charge;
            // e.g. saved 0.3 and current 0: the gap is under 0.5, but the zero is still saved so
            // an emptied reserve persists.
            if (Mathf.Abs(current - state.SavedCharge) < .5f && (current > 0f || state.SavedCharge <= 0f))
                return;
            state.SavedCharge = current;
            player.m_customData[ChargeKey] = current.ToString("0.#",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private const string ChargeKey = "PRIRONOR.Touki.v2.Charge";
    }

    /// <summary>
    /// Pure cost checks that reject NaN and infinity on every input.
    /// </summary>
    public static class WarcryPaymentRules
    {
        /// <summary>
        /// Touki is the only payment offered; anything unaffordable gives None.
        /// </summary>
        public static WarcryPayment Select(float charge, float chargeCost)
        {
            if (!CanAfford(charge, chargeCost))
                return WarcryPayment.None;
            return WarcryPayment.Touki;
        }

        public static bool CanAfford(float balance, float cost)
        {
            return IsFinite(balance) && IsFinite(cost) && cost >= 0f && balance >= cost;
        }

        /// <summary>
        /// Confirms the balance fell by the cost within the larger of 0.00001 and 0.00001 × cost,
        /// e.g. 50 to 30 for cost 20 passes while 50 to 30.5 fails. A zero cost requires an
        /// unchanged balance.
        /// </summary>
        public static bool WasPaid(float before, float after, float cost)
        {
            if (!CanAfford(before, cost) || !IsFinite(after) || after < 0f)
                return false;
            if (cost == 0f)
                return after == before;
            return after < before &&
                   Math.Abs(before - after - cost) <= Math.Max(0.00001f, cost * 0.00001f);
        }

        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
