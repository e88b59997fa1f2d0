/*
 * Connects the Touki module to the game and to the foundation services. ToukiActionProvider
 * exposes the warcry and step actions to the foundation action system. It reports whether each
 * action is known, reports castability and cooldowns for slot displays, and performs casts by
 * paying Eitr for the warcry and delegating steps to StepController. MTToukiPlugin loads
 * localization, art and config in Awake, applies Harmony patches and console commands, then
 * registers providers and combat hooks in OnEnable and unwinds them in OnDisable. OnDestroy
 * releases textures and removes the patches. Client-only art and visuals are skipped when running
 * headless.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Touki.Aura;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.Step;
using PRIRONOR.Touki.UI;
using UnityEngine;
using System.Collections.Generic;
using PRIRONOR.Touki.Progression;

namespace PRIRONOR.Touki.Kernel
{
    /// <summary>
    /// State queries and invocations act only on Player.m_localPlayer, and return false or
    /// PassThrough when it is missing.
    /// </summary>
    public sealed class ToukiActionProvider : IActionProvider, IActionKnowledge
    {
        public const string Id = "elriren.mt.touki";
        public const int DefaultPriority = 15;
        /// <summary>
        /// There are no slots, so TryGetSlotState always reports an empty slot and returns false.
        /// </summary>
        private static readonly string[] DefaultSlots = System.Array.Empty<string>();
        /// <summary>
        /// Built once and shared by all instances; every call returns the same list object.
        /// </summary>
        private static List<ActionDescriptor> _cachedDescriptors;
        private static readonly Collider[] NearbyColliders = new Collider[128];
        private static readonly Character[] AffectedCharacters = new Character[128];

        public string ProviderId => Id;
        public int Priority => DefaultPriority;

        public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => System.Array.Empty<ActionLoadoutDescriptor>();
        public string GetActiveLoadoutId() => null;
        public bool IsKnown(string actionId)
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;
            // touki_grito depends only on having learned the roar, not on being awakened, while
            // touki_paso needs awakening. Any other id is unknown.
            if (actionId == "touki_grito") return ToukiRoarLearning.HasLearned(player);
            return actionId == "touki_paso" && ToukiState.IsAwakenedFor(player);
        }
        public IReadOnlyList<ActionDescriptor> GetDescriptors()
        {
            if (_cachedDescriptors != null) return _cachedDescriptors;
            var list = new List<ActionDescriptor>
            {
                new ActionDescriptor("touki_grito", "touki_roar", "touki_roar_desc", "grito_agonico", "universal").WithResourceMarker(false).WithUsage(new ActionUsage(ActionCastKind.Instant, null, 0f, 45f, 0f, 0f)),
            };
            // Each descriptor gets the $mttouki_ prefix for its localization keys.
            for (int i = 0; i < list.Count; i++)
                list[i] = list[i].WithLocalizationPrefix("$mttouki_");
            _cachedDescriptors = list;
            return _cachedDescriptors;
        }

        public bool TryGetSlotState(int slotIndex, out ActionSlotState state)
        {
            if (slotIndex < 0 || slotIndex >= DefaultSlots.Length)
            {
                state = ActionSlotState.Empty(slotIndex);
                return false;
            }
            string actionId = DefaultSlots[slotIndex];
            return TryGetActionState(actionId, out state);
        }

        public bool TryGetActionState(string actionId, out ActionSlotState state)
        {
            // This empty state with slot -1 is what every false return leaves in the out
            // parameter.
            state = ActionSlotState.Empty(-1);
            if (string.IsNullOrEmpty(actionId)) return false;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return false;

            bool awakened = ToukiState.IsAwakenedFor(player);
            int level = ToukiState.GetLevel(player);
            bool canCast = false;
            float cooldownRemaining = 0f;
            float cooldownTotal = 0f;

            if (actionId == "touki_paso")
            {
                var payment = StepController.Payment(player);
                cooldownRemaining = StepController.CooldownRemaining;
                cooldownTotal = StepController.CooldownTotal;
                // The step is castable only when the player is awakened, the level allows
                // stepping, some payment is available and the cooldown has run out.
                canCast = awakened && ToukiAbilityRules.CanUseStep(level) && payment != ToukiPayment.None && cooldownRemaining <= 0f;
            }
            else if (actionId == "touki_grito")
            {
                cooldownRemaining = ToukiState.WarcryCooldownRemaining(player);
                // The cooldown total comes from ArtLevel. Castability needs the roar learned, no
                // remaining cooldown, and a payment the rules accept for 15 units scaled by the
                // cost multiplier.
                cooldownTotal = UniversalArtRules.WarcryCooldown(ArtLevel(player));
                canCast = ToukiRoarLearning.HasLearned(player) && cooldownRemaining <= 0f && CanPay(player, 15f);
            }
            else
            {
                return false;
            }

            // Reported with slot -1 because the state is looked up by action id rather than by
            // slot.
            state = new ActionSlotState(-1, actionId, canCast, cooldownRemaining, cooldownTotal, 1, 1);
            return true;
        }

        public ActionInvocationResult Invoke(ActionInvocation invocation)
        {
            // A null invocation, an empty id, or a missing or dead player returns PassThrough.
            if (invocation == null || string.IsNullOrEmpty(invocation.ActionId)) return ActionInvocationResult.PassThrough();
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return ActionInvocationResult.PassThrough();
            string actionId = invocation.ActionId;
            // The warcry is handled before the awakening check, so a player who learned it can
            // cast it without being awakened.
            if (actionId == "touki_grito")
            {
                float warcryCooldown = ToukiState.WarcryCooldownRemaining(player);
                if (warcryCooldown > 0f) {
                    // The remaining cooldown is rounded up into the localized message; for
                    // example, 3.2 shows as 4.
                    string warcryText = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Value("touki_warcry_cooldown"), Mathf.CeilToInt(warcryCooldown));
                    player.Message(MessageHud.MessageType.TopLeft, warcryText);
                    return ActionInvocationResult.Failed("touki_warcry_cooldown");
                }

                // The cooldown starts only after a successful cast, so a failed payment does not
                // trigger it.
                if (!ExecuteWarcry(player)) return ActionInvocationResult.Failed("touki_warcry_payment_failed");

                float level = ArtLevel(player);
                ToukiState.StartWarcryCooldown(player, level);
                return ActionInvocationResult.Succeeded();
            }

            // Every other id needs awakening, so when the player is not awakened even an unhandled
            // id fails here instead of reaching PassThrough.
            if (!ToukiState.IsAwakenedFor(player))
            {
                player.Message(MessageHud.MessageType.TopLeft, Tr.Value("touki_not_awakened"));
                return ActionInvocationResult.Failed("touki_not_awakened");
            }

            if (actionId == "touki_paso")
            {
                if (!StepController.Execute(player)) return ActionInvocationResult.Failed("step_failed");
                return ActionInvocationResult.Succeeded();
            }

            return ActionInvocationResult.PassThrough();
        }

        internal static float ArtLevel(Player player)
        {
            // Combines the Touki level, taken as 0 when not awakened, with the magic control
            // level.
            return UniversalArtRules.Level(ToukiState.IsAwakenedFor(player) ? ToukiState.GetLevel(player) : 0, PRIRONOR.Touki.Public.ToukiMagicSupport.ControlLevel(player));
        }

        /// <summary>
        /// The order matters: learning is checked, then Eitr is spent, and only then are the
        /// effects broadcast. The roar emote plays only when grounded, not attacking and not
        /// swimming, and the WarcryController is added on first use before it is released.
        /// </summary>
        private bool ExecuteWarcry(Player player)
        {
            float level = ArtLevel(player);
            if (!ToukiRoarLearning.HasLearned(player)) return false;
            if (!TryPay(player, 15f)) {
                player.Message(MessageHud.MessageType.TopLeft, Tr.Value("touki_warcry_payment_failed"));
                return false;
            }

            WarcryVfxRpc.Broadcast(player, level);
            if (player.IsOnGround() && !player.InAttack() && !player.IsSwimming()) player.StartEmote("roar");
            WarcryController controller = player.GetComponent<WarcryController>() ?? player.gameObject.AddComponent<WarcryController>();
            controller.Release(player, level);
            return true;
        }

        private static WarcryPayment SelectPayment(Player player, float chargeCost)
        {
            // The cost is scaled by CostMultiplier before the payment rules choose, and a null
            // player gives None.
            return player == null ? WarcryPayment.None : WarcryPaymentRules.Select(player.GetEitr(), chargeCost * ToukiState.CostMultiplier(player));
        }

        internal static bool CanPay(Player player, float chargeCost) => SelectPayment(player, chargeCost) != WarcryPayment.None;

        /// <summary>
        /// Pays only when the rules choose Touki payment, and deducts the same scaled cost from
        /// Eitr; a cost of 15 with multiplier 0.8 uses 12.
        /// </summary>
        internal static bool TryPay(Player player, float chargeCost)
        {
            if (SelectPayment(player, chargeCost) != WarcryPayment.Touki) return false;
            player.UseEitr(chargeCost * ToukiState.CostMultiplier(player));
            return true;
        }
    }

    /// <summary>
    /// Declares dependencies on Jotunn and the foundation plugin, and asks peers for a version
    /// check with patch-level strictness.
    /// </summary>
    [BepInDependency(global::Jotunn.Main.ModGuid)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("elriren.mt.foundation", "0.2.176")]
    [NetworkCompatibilityAttribute(
        global::Jotunn.Utils.CompatibilityLevel.VersionCheckOnly,
        global::Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class MTToukiPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only while it still points to this instance.
        /// </summary>
        internal static MTToukiPlugin Current { get; private set; }
        public const string PluginGuid = "elriren.mt.touki";
        public const string PluginName = "MT Touki";
        public const string PluginVersion = "0.2.149";

        private Harmony _harmony;
        private IDisposable _defenseRegistration;
        private IDisposable _encounterPowerRegistration;
        private IActionRegistration _actionRegistration;
        private IJournalPageRegistration _journalRegistration;
        /// <summary>
        /// Created and refreshed once in Awake, then reused by OnEnable for the journal
        /// registration.
        /// </summary>
        private ToukiJournalPageProvider _journalProvider;

        /// <summary>
        /// Stays null when headless, since the visual object is only created when a GUI exists.
        /// </summary>
        internal WarcryVisual WarcryVisual { get; private set; }

        /// <summary>
        /// Runs once. Localization and icon assembly come first, then client-only art, config
        /// binding, status and skill registration, components, patches and commands. Registrations
        /// with foundation services wait for OnEnable.
        /// </summary>
        private void Awake()
        {
            Tr.Load();
            IconService.RegisterAssembly(typeof(MTToukiPlugin).Assembly);
            if (!GUIManager.IsHeadless())
            {
                ToukiBodyFigureArt.Load();
                ToukiPalette.Load();
            }
            ToukiConfig.Bind(Config);
            ToukiMobilityConfig.Bind(Config);
            MantleConfig.Bind(Config);
            WarcryController.RegisterStatus();
            StepConfig.Bind(Config);
            ToukiKeys.Bind(Config);
            gameObject.AddComponent<ToukiKeys>();
            ToukiSkill.Register();
            ToukiStatusEffects.Register();
            gameObject.AddComponent<ToukiStatusUpdater>();

            if (!GUIManager.IsHeadless())
            {
                ToukiNotificationIcons.Load();
                ToukiHeatHaze.LoadMaterial();
                var visualObject = new GameObject("MT_Touki_WarcryVisual");
                // Parented to the plugin object so it is destroyed along with it.
                visualObject.transform.SetParent(transform, false);
                WarcryVisual = visualObject.AddComponent<WarcryVisual>();
            }

            _harmony = new Harmony(PluginGuid);
            // The plugin guid is used as the Harmony id, so UnpatchSelf in OnDestroy removes
            // exactly these patches.
            ModulePatches.Apply(_harmony, typeof(MTToukiPlugin).Assembly, "MT.Touki");

            RegisterCommands();

            _journalProvider = new ToukiJournalPageProvider();
            _journalProvider.Refresh();

            Logger.LogInfo($"MT.Touki v{PluginVersion} inicializado.");
        }

        internal void RefreshJournal()
        {
            // Refreshes only while the page is visible.
            if (_journalProvider != null && _journalProvider.Visible) _journalProvider.Refresh();
        }

        /// <summary>
        /// Each registration made here is disposed in OnDisable, so disabling and re-enabling
        /// registers everything again.
        /// </summary>
        private void OnEnable()
        {
            _encounterPowerRegistration = global::PRIRONOR.Foundation.Public.Progression.PlayerCombatProgression.Register(ToukiEncounterPower.Read);
            _defenseRegistration = PRIRONOR.Foundation.Public.Combat.IncomingHitDefense.RegisterPersonal(100, PRIRONOR.Touki.Patches.ToukiStatusPatches.ResolveDefense);

            NpcStepRuntime.Enable();
            PRIRONOR.Touki.UI.ToukiEffectBadges.Enable();
            Current = this;
            // Claims the global body restoration slot. OnDisable clears it only if the slot still
            // holds this instance.
            global::PRIRONOR.Foundation.Public.Resources.BodyRestorationRegistry.Current = PRIRONOR.Touki.Progression.ToukiBodyRestoration.Instance;
            WarcryVfxRpc.Register();
            // Audio warmup runs only when a scene is already loaded and the visual exists.
            if (ZNetScene.instance != null) WarcryVisual?.WarmupAudio();
            // Actions and the journal are registered only when the foundation exposes those
            // services. Action icons are preloaded from the descriptors before registration.
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetActions(out var actions))
            {
                var provider = new ToukiActionProvider();
                IconService.PreloadActionIcons(provider.GetDescriptors());
                _actionRegistration = actions.Register(provider);
            }
            if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetJournal(out var journal))
            {
                // Creates a provider here if Awake has not already set one.
                _journalRegistration = journal.Register(_journalProvider ?? (_journalProvider = new ToukiJournalPageProvider()));
            }
        }

        private void OnDisable()
        {
            // Each handle is disposed and set to null, so a repeated call does nothing more for
            // them.
            _encounterPowerRegistration?.Dispose();
            _encounterPowerRegistration = null;
            _defenseRegistration?.Dispose();
            _defenseRegistration = null;
            NpcStepRuntime.Disable();
            PRIRONOR.Touki.UI.ToukiEffectBadges.Disable();
            if (ReferenceEquals(global::PRIRONOR.Foundation.Public.Resources.BodyRestorationRegistry.Current, PRIRONOR.Touki.Progression.ToukiBodyRestoration.Instance))
                global::PRIRONOR.Foundation.Public.Resources.BodyRestorationRegistry.Current = null;
            // Clears step, air-jump and warcry RPC state held for the local session.
            StepController.Clear();
            ToukiAirJump.DisableLocal();
            WarcryVfxRpc.Clear();
            if (Current == this) Current = null;
            _actionRegistration?.Dispose();
            _actionRegistration = null;
            _journalRegistration?.Dispose();
            _journalRegistration = null;
        }

        /// <summary>
        /// Releases textures, then runs OnDisable, then releases notification icons, and removes
        /// patches last. OnDisable has already nulled the registration handles, so the later
        /// Dispose calls find them null.
        /// </summary>
        private void OnDestroy()
        {
            ToukiBodyFigureArt.Release();
            ToukiPalette.Release();
            OnDisable();
            ToukiNotificationIcons.Release();
            _actionRegistration?.Dispose();
            _journalRegistration?.Dispose();
            _harmony?.UnpatchSelf();
        }

        private void RegisterCommands()
        {
            CommandManager.Instance.AddConsoleCommand(new ToukiAwakenCommand());
            CommandManager.Instance.AddConsoleCommand(new ToukiLevelCommand());
        }

        private sealed class ToukiAwakenCommand : ConsoleCommand
        {
            public override string Name => "touki.despertar";
            public override string Help => "Despierta el Tōki latente en tu cuerpo.";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                // Sets the awakened flag and level 1 directly, ignoring any arguments.
                ToukiState.IsAwakened = true;
                ToukiState.Level = 1;
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "<color=orange>¡Has despertado el Tōki!</color>");
            }
        }

        private sealed class ToukiLevelCommand : ConsoleCommand
        {
            public override string Name => "touki.nivel";
            public override string Help => "touki.nivel <1-10>: Cambia el nivel de Tōki.";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                // A missing or non-numeric argument does nothing. Values are clamped to 1..10, so
                // 15 becomes 10 and 0 becomes 1.
                if (args.Length > 0 && int.TryParse(args[0], out int lvl))
                {
                    ToukiState.Level = Mathf.Clamp(lvl, 1, 10);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, $"<color=orange>Nivel de Tōki establecido en {ToukiState.Level}.</color>");
                }
            }
        }
    }
}
