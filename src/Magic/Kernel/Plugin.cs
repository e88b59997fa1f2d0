/*
 * Boots the magic module as a BepInEx plugin and ties its subsystems to the Unity component
 * lifecycle. Awake binds configuration and builds the cast controller, mana source and providers;
 * OnEnable registers loot, talents, defenses, prefab handlers and Harmony patches, and OnDisable
 * and OnDestroy undo that work. Each frame, Update follows the local player, rebinds character
 * state when the player object changes, and drives the cast controller and reticle bar. Rank is
 * stored per school in the player's custom data, with an older single-rank key migrated on bind,
 * and the best rank feeds maximum mana. Mana is the player's eitr, wrapped by
 * PlayerEitrManaResource, which the cast controller spends and restores.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Globalization;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Consumables;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Equipment;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Execution.Decoys;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Learning;
using PRIRONOR.Magic.Meditation;
using PRIRONOR.Magic.Npc;
using PRIRONOR.Magic.Persistence;
using PRIRONOR.Magic.Presentation;
using PRIRONOR.Magic.Presentation.Gravity;
using PRIRONOR.Magic.Public;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Loot;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Talents;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Resources;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PRIRONOR.Magic.Kernel
{
    /// <summary>Wizardry plugin composition root.</summary>
    [BepInPlugin(Guid, "MT Magic", PRIRONOR.Magic.Kernel.MTMagicPlugin.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("elriren.mt.foundation", "0.2.176")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class MTMagicPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf removes only the patches made under
        /// this id.
        /// </summary>
        public const string Guid    = "elriren.mt.magic";
        public const string Version = "0.2.274";

        /// <summary>
        /// Created anew in each OnEnable and unpatched in OnDisable or when patching fails.
        /// </summary>
        private HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Default vital-bond consent; it is copied into a character's data only when that
        /// character has no consent entry yet.
        /// </summary>
        private ConfigEntry<bool> _allowVitalBonds;
        /// <summary>
        /// These registration handles are disposed and set to null in OnDisable, so the second
        /// teardown pass that OnDestroy triggers finds null and skips them.
        /// </summary>
        private IDisposable _explicitNpcSpellLease;
        private IDisposable[] _perceptionRules;
        private IDisposable _encounterPowerRegistration;
        private IDisposable _talentRegistration;
        private IDisposable _scrollLoot;
        private IDisposable _equipmentLoot;
        /// <summary>
        /// The player whose data is currently loaded; Tick compares it by reference with the local
        /// player to detect a character switch.
        /// </summary>
        private Player _boundPlayer;

        /// <summary>
        /// Static so other code can read it; changes reach the cast controller through
        /// ApplySecondCastSettings.
        /// </summary>
        public static ConfigEntry<bool> InstantOnChant;
        public static ConfigEntry<float> InstantOnChantCost;

        /// <summary>
        /// Set at the start of Awake and cleared in OnDestroy only if it still points at this
        /// instance.
        /// </summary>
        internal static MTMagicPlugin Current { get; private set; }

        public CastController CastCtrl { get; private set; }
        /// <summary>
        /// Cached best rank across all schools, refreshed by RefreshRankCache and reset to 0 when
        /// no player is bound.
        /// </summary>
        public int CurrentRank { get; private set; }
        internal ConfigEntry<float> ScrollDropChanceMultiplier { get; private set; }
        internal ConfigEntry<float> TipLightIntensity { get; private set; }

        /// <summary>
        /// Null entries are skipped, and the array is set to null so a repeated call returns at
        /// once.
        /// </summary>
        private void DisposePerceptionRules() {
            if (_perceptionRules == null) return;
            for (int i = 0; i < _perceptionRules.Length; i++) _perceptionRules[i]?.Dispose();
            _perceptionRules = null;
        }

        internal MagicScrollSelector ScrollSelector { get; private set; }

        // ------------------------------------------------------------------ lifecycle
        private void Awake()
        {
            // Published before any subsystem is built.
            Current    = this;
            Tr.Load();
            IconService.RegisterAssembly(typeof(MTMagicPlugin).Assembly);
            // The same mana object is kept in a field so BindCharacter and Tick can attach or
            // detach the player; until then MaxMana falls back to the base value of 100.
            CastCtrl   = new CastController(_manaResource = new PlayerEitrManaResource());
            CurrentRank = 0;
            MagicReserveSkill.Register();
            SE_CalmMind.Register();
            MagicMeditationController.Init(Config, gameObject);
            MagicGrip.Init(Config);
            MagicVfxSettings.Bind(Config);
            MagicMovementSettings.Bind(Config);
            // Materials and rune resources are loaded only when a GUI exists, so a headless server
            // skips rendering assets.
            if (!GUIManager.IsHeadless()) {
                StoneSkinMaterial.Load();
                IceBodyMaterial.Load();
                // The additive particle shader is preferred, with the default sprite shader used
                // if it cannot be found.
                PRIRONOR.Visuals.ArcaneRuneResources.Load(MagicMaterials.FindShader("Legacy Shaders/Particles/Additive") ?? MagicMaterials.FindShader("Sprites/Default"));
                MagicMaterials.Counted(PRIRONOR.Visuals.ArcaneRuneResources.Material);
                MagicMaterials.Counted(PRIRONOR.Visuals.ArcaneRuneResources.SparkMaterial);
            }
            MagicSoundSettings.Bind(Config);
            CastingFizzle.Bind(Config);
            CastAimTilt.Bind(Config);
            WorldRock.Bind(Config);
            MagicPowerColor.Bind(Config);
            LevitationAnimationSettings.Bind(Config);
            MagicScheduler.Attach(gameObject);
            MagicProfiler.Bind(Config);
            // Admin-only, so the server setting applies rather than each client's own value.
            ScrollDropChanceMultiplier = Config.Bind("Learning", "ScrollDropChanceMultiplier", 0.5f, new ConfigDescription("Multiplies the chance of ordinary magic scroll drops. Gravity scroll drops are unchanged.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _allowVitalBonds = Config.Bind("Support", "AllowVitalBonds", false,
                "Allow other players to protect you with a vital bond. Defaults to no consent. Each character can override this in Magic's journal page.");
            // Pushes a changed consent value to the local player immediately; it is unsubscribed
            // in OnDestroy.
            _allowVitalBonds.SettingChanged += OnVitalBondSettingChanged;
            MagicBossWitness.Bind();
            TipLightIntensity            = Config.Bind("Effects", "StaffTipLight", 1f,
                "Staff and wand tip illumination intensity (0 = disabled).");
            gameObject.AddComponent<MagicTipLight>();
            gameObject.AddComponent<UtilitySpellPreview>();
            gameObject.AddComponent<CastAimTilt>();

            InstantOnChant     = Config.Bind("Chanting", "InstantOnChant", true,
                new ConfigDescription("While another spell is chanting, charging or sustained, a non-offensive instant spell (shield, heal...) can be cast at once as a second spell.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            InstantOnChantCost = Config.Bind("Chanting", "InstantOnChantCost", 1.5f,
                new ConfigDescription("Mana cost multiplier of that second instant spell.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Applied once now so the controller starts with the configured values, then again
            // whenever either entry changes.
            ApplySecondCastSettings();
            InstantOnChant.SettingChanged     += (_, __) => ApplySecondCastSettings();
            InstantOnChantCost.SettingChanged += (_, __) => ApplySecondCastSettings();

            _actionProvider = new MagicActionProvider();
            // Icons for every action descriptor are loaded up front.
            IconService.PreloadActionIcons(_actionProvider.GetDescriptors());
            if (!GUIManager.IsHeadless()) IconService.GetIcon("magic_projectile_echo");
            if (!GUIManager.IsHeadless()) gameObject.AddComponent<MagicAimIndicator>();

            _journalProvider = new MagicJournalPageProvider();
            // Called here and again in OnEnable; the null checks inside make repeated calls
            // register each provider at most once.
            RegisterFoundationProviders();

            CommandManager.Instance.AddConsoleCommand(new MagicRankCommand());
            CommandManager.Instance.AddConsoleCommand(new MagicLearnCommand());
            CommandManager.Instance.AddConsoleCommand(new MagicManaCommand());
            CommandManager.Instance.AddConsoleCommand(new MagicCastCommand());
            CommandManager.Instance.AddConsoleCommand(new MagicBarrierLookCommand());
        }

        /// <summary>
        /// Copies the second-cast settings into the cast controller, doing nothing before the
        /// controller exists.
        /// </summary>
        private void ApplySecondCastSettings()
        {
            if (CastCtrl == null) return;
            CastCtrl.QuickSecondEnabled = InstantOnChant.Value;
            // The cost multiplier is floored at 1, so a configured 0.5 becomes 1 and a second
            // spell never costs less than normal.
            CastCtrl.QuickSecondCost    = Mathf.Max(1f, InstantOnChantCost.Value);
        }

        private void OnEnable()
        {
            // Registers every runtime hook; OnDisable reverses these registrations.
            _encounterPowerRegistration = MagicEncounterPower.Register();
            _talentRegistration = TalentRegistry.Register(MagicTalentProvider.Instance);
            _barrierDefenseRegistration = IncomingHitDefense.RegisterBarrier(PRIRONOR.Magic.Execution.SupportParity.SupportDefense.AbsorbBarriers);
            _scrollLoot                 = CreatureLoot.Register(PRIRONOR.Magic.Learning.MagicScrollDropPatch.Contribute);
            _equipmentLoot              = CreatureLoot.Register(PRIRONOR.Magic.Equipment.MagicEquipmentDropPatch.Contribute);
            var activeCharacters        = MagicQuery.All;
            // Characters that already exist get the allied buff now, since they were spawned
            // before this registration.
            for (int i = 0; i < activeCharacters.Count; i++) PRIRONOR.Magic.Execution.SupportParity.AlliedAnimalBuff.Attach(activeCharacters[i]);
            MagicEffectBadges.Enable();
            // A new selector is built on each enable and disposed in OnDisable.
            ScrollSelector = new MagicScrollSelector(CastCtrl);
            var aim = GetComponent<MagicAimIndicator>();
            if (aim != null) aim.enabled = true;
            PRIRONOR.Magic.Npc.NpcMagicRuntime.Register();
            _explicitNpcSpellLease = NpcSpellExecution.Register(new ExplicitNpcSpellProvider());
            RegisterFoundationProviders();

            // Each handler is removed before it is added, so enabling the plugin more than once
            // leaves one subscription per handler.
            foreach (var h in PrefabHandlers()) {
                PrefabManager.OnVanillaPrefabsAvailable -= h;
                PrefabManager.OnVanillaPrefabsAvailable += h;
            }
            // If the object database and scene already exist, presentation is preloaded now
            // instead of waiting for the prefab event.
            if (ObjectDB.instance != null && ZNetScene.instance != null) PreloadCastPresentation();

            _harmony = new HarmonyLib.Harmony(Guid);
            // If patching or rule registration throws, all patches made under this id are removed
            // before the exception is rethrown.
            try {
                ModulePatches.Apply(_harmony, typeof(MTMagicPlugin).Assembly, "MT.Magic");
                // Each rule is registered with the priority value passed beside it; the handles
                // are kept for DisposePerceptionRules.
                _perceptionRules = new IDisposable[] {
                    NpcPerceptionRules.Register(new DecoyTargetRule(), 10),
                    NpcPerceptionRules.Register(new Execution.Decoys.DecoyHostilityRule(), 10),
                    NpcPerceptionRules.Register(new Execution.WorldParity.SteamCloudSightRule(), 20)
                };
            } catch {
                _harmony.UnpatchSelf();
                throw;
            }
        }

        private void OnDisable()
        {
            // Tears down everything OnEnable set up, plus caches and live visuals, and nulls each
            // handle so running it a second time from OnDestroy is harmless.
            _encounterPowerRegistration?.Dispose();
            _encounterPowerRegistration = null;
            _barrierDefenseRegistration?.Dispose();
            _barrierDefenseRegistration = null;
            GravityPresentationResources.Cleanup();
            PRIRONOR.Visuals.ArcaneAuraParticles.ClearAll();
            PRIRONOR.Magic.Execution.SupportParity.AlliedAnimalBuff.Shutdown();
            _scrollLoot?.Dispose();
            _scrollLoot = null;
            _equipmentLoot?.Dispose();
            _equipmentLoot = null;
            UtilitySpellSession.CancelAll();
            MagicEffectBadges.Disable();
            ShieldCapacityBarView.ClearAll();
            SpellSphereRenderer.Cleanup();
            ScrollSelector?.Dispose();
            ScrollSelector = null;
            _explicitNpcSpellLease?.Dispose();
            _explicitNpcSpellLease = null;
            PRIRONOR.Magic.Npc.NpcMagicRuntime.Unregister();
            PRIRONOR.Magic.Execution.WorldParity.WorldParityMovement.Shutdown();
            PRIRONOR.Magic.Execution.Net.ChronosphereRpc.Cleanup();
            ChronosphereAudio.Cleanup();
            // Unsubscribes the same handlers that OnEnable added.
            foreach (var h in PrefabHandlers()) PrefabManager.OnVanillaPrefabsAvailable -= h;
            var aim = GetComponent<MagicAimIndicator>();
            if (aim != null) aim.enabled = false;
            // Cancels any cast in progress, utilities included, before the presentation views are
            // cleared.
            CastCtrl?.CancelCurrentCast(cancelUtilities: true);
            Execution.CastingPresentation.CastingPresentationView.ClearAll();
            CastRunePresentation.ClearAll();
            HumanoidLevitationAnimation.ClearAll();
            DisposePerceptionRules();
            // Null-conditional because OnDisable can run without a Harmony instance having been
            // created.
            _harmony?.UnpatchSelf();
            _actionRegistration?.Dispose();
            _actionRegistration = null;
            _talentRegistration?.Dispose();
            _talentRegistration = null;
            // Releases talent data held for the bound player; _boundPlayer itself is left set.
            MagicTalentProvider.Instance.Release(_boundPlayer);
            _journalRegistration?.Dispose();
            _journalRegistration = null;
        }

        private System.Action[] _prefabHandlers;
        /// <summary>
        /// Built once and cached, so every call returns the same array of handlers for subscribing
        /// and unsubscribing.
        /// </summary>
        private System.Action[] PrefabHandlers() => _prefabHandlers ??= new System.Action[] {
            PRIRONOR.Magic.Execution.WorldParity.WorldStatusEffects.Register,
            PreloadCastPresentation,
            MagicLearningItems.Register,
            MagicEquipmentItems.Register,
            MagicConsumableScrolls.Register,
            MagicPotions.Register,
            MagicPotionEffectRegistration.Register,
            PRIRONOR.Magic.Execution.MagicBarrierEffectRegistration.Register,
            PRIRONOR.Magic.Execution.MagicGuideWispRegistration.Register,
            PRIRONOR.Magic.Execution.MagicRegenerationExecutor.Register,
            PRIRONOR.Magic.Execution.MagicResistanceExecutor.Register,
            PRIRONOR.Magic.Execution.MagicSlowStatusEffect.Register,
            PRIRONOR.Magic.Execution.IceChillStatusEffect.Register,
            PRIRONOR.Magic.Execution.IceLanceStatusEffect.Register,
            RegisterParityResources,
            PRIRONOR.Magic.Execution.Vfx.StoneBullet.Register,
        };

        /// <summary>
        /// Applies the new consent only when a local player exists; otherwise BindCharacter picks
        /// up the value later.
        /// </summary>
        private void OnVitalBondSettingChanged(object sender, EventArgs args) {
            if (Player.m_localPlayer != null) PRIRONOR.Magic.Execution.Spells.VitalLinkSpell.SetConsent(Player.m_localPlayer, _allowVitalBonds.Value);
        }

        /// <summary>
        /// Releases rune resources and the consent subscription, then runs the full OnDisable
        /// teardown before clearing Current.
        /// </summary>
        private void OnDestroy() {
            PRIRONOR.Visuals.ArcaneRuneResources.Release();
            if (_allowVitalBonds != null) _allowVitalBonds.SettingChanged -= OnVitalBondSettingChanged;
            MagicBossWitness.Unbind();
            PRIRONOR.Magic.Execution.Decoys.MagicPhantomVeil.Clear();
            OnDisable();
            if (Current == this) Current = null;
        }

        /// <summary>
        /// The nine schools that rank migration and SetRank write a stored rank for.
        /// </summary>
        private static readonly MagicSchool[] Schools = {
            MagicSchool.Fire, MagicSchool.Water, MagicSchool.Wind, MagicSchool.Earth, MagicSchool.Gravity,
            MagicSchool.Healing, MagicSchool.Detox, MagicSchool.Barrier, MagicSchool.Summoning
        };

        /// <summary>
        /// Prefab-time registration of status effects and prefabs used by support, world, decoy and
        /// familiar spells.
        /// </summary>
        private static void RegisterParityResources() {
            PRIRONOR.Magic.Execution.SupportParity.SupportParitySpells.RegisterStatusEffects();
            FairyDurationStatusEffect.Register();
            IcePrisonStatusEffect.Register();
            PRIRONOR.Magic.Execution.WorldParity.WorldStatusEffects.Register();
            WorldRock.Register();
            DecoyPrefabs.Register();
            FamiliarPrefabs.Register();
        }

        /// <summary>
        /// Losing window focus cancels the current cast, utilities included, and stops local
        /// flight.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused) {
                CastCtrl?.CancelCurrentCast(cancelUtilities: true);
                PRIRONOR.Magic.Execution.WorldParity.WorldParityMovement.StopFlight(Player.m_localPlayer);
            }
        }

        private PlayerEitrManaResource _manaResource;
        private MagicActionProvider _actionProvider;
        private MagicJournalPageProvider _journalProvider;
        private global::PRIRONOR.Foundation.Public.Actions.IActionRegistration _actionRegistration;
        private global::PRIRONOR.Foundation.Public.Journal.IJournalPageRegistration _journalRegistration;
        /// <summary>
        /// Last spell color sent to the casting view; Color.clear means none, so the next charge
        /// color always differs and is pushed.
        /// </summary>
        private Color _letterColor = Color.clear;
        private IDisposable _barrierDefenseRegistration;

        /// <summary>
        /// The whole tick is measured, and the profiler frame is closed after the measurement ends.
        /// </summary>
        private void Update() {
            using (MagicProfiler.Measure("Plugin.Update")) Tick();
            MagicProfiler.EndFrame();
        }

        private void Tick() {
            var player = Player.m_localPlayer;
            // When the local player disappears, bound state is released once and the controller is
            // reset to rank-0 mana; later frames return early because _boundPlayer is already
            // null.
            if (player == null) {
                if (_boundPlayer != null) {
                    MagicTalentProvider.Instance.Release(_boundPlayer);
                    _boundPlayer = null;
                    CurrentRank = 0;
                    _manaResource?.BindPlayer(null);
                    CastCtrl.ResetForCharacter(ManaRules.CalculateMaxMana(0));
                }
                return;
            }
            // A new or changed player object triggers a full rebind before anything else runs for
            // it this frame.
            if (!ReferenceEquals(player, _boundPlayer)) BindCharacter(player);
            MagicStudyRuntime.Tick(player, Time.deltaTime);
            ScrollSelector?.Tick(player);
            CastCtrl.PollSupportInput(player);
            using (MagicProfiler.Measure("CastController.Update")) CastCtrl.Update(player, Time.deltaTime);
            // The reticle bar may be unavailable; colors are still computed and applied to the
            // casting view without it.
            bool reticleAvailable = MTFoundationPlugin.TryGetReticleBar(out var reticleBar);
            if (CastCtrl.TryGetReticleProgress(out var reticleSpell, out var reticleProgress)) {
                // The color comes from the primary spell's charge, minimum-charge flag, heat and
                // rank.
                Color letterColor = MagicPowerColor.OfCharge(reticleSpell, CastCtrl.PrimaryPresentationCharge, CastCtrl.PrimaryBelowMinimum, CastCtrl.PrimaryPresentationHeat, CastCtrl.PrimaryPresentationRank);
                if (reticleAvailable) reticleBar.Report(10, reticleProgress, letterColor);
                // The view is updated only when the color changes, not every frame.
                if (letterColor != _letterColor) {
                    _letterColor = letterColor;
                    Execution.CastingPresentation.CastingPresentationView.For(player)?.UpdateSpellColor(letterColor);
                }
            } else _letterColor = Color.clear;
            // The second spell's progress goes to the same bar slot, 10, with its own color,
            // reported after the primary's.
            if (CastCtrl.TryGetSecondReticleProgress(out var second, out var secondProgress)) {
                Color color = MagicPowerColor.OfCharge(second, CastCtrl.SecondPresentationCharge, CastCtrl.SecondBelowMinimum, CastCtrl.SecondPresentationHeat, CastCtrl.SecondPresentationRank);
                if (reticleAvailable) reticleBar.Report(10, secondProgress, color);
            }
        }

        private void BindCharacter(Player player) {
            // Rebinding is skipped when the player has no custom data, so the same player is tried
            // again next frame.
            if (player == null || player.m_customData == null) return;
            MagicTalentProvider.Instance.Release(_boundPlayer);
            _boundPlayer = player;
            // Consent is seeded from config only when the character has no entry, so a choice
            // saved per character is kept.
            if (!player.m_customData.ContainsKey("MT.Magic.VitalLinkConsent")) PRIRONOR.Magic.Execution.Spells.VitalLinkSpell.SetConsent(player, _allowVitalBonds != null && _allowVitalBonds.Value);
            _manaResource?.BindPlayer(player);
            int storedRank = 0;
            bool hasStoredRank = false;
            // The older single rank is read with the invariant culture so parsing does not depend
            // on the machine's locale.
            if (player.m_customData.TryGetValue("MT.Magic.Rank", out string legacyRank)
                && int.TryParse(legacyRank, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedRank)) {
                // Clamped to 0 to 6; for example, a stored "9" becomes 6, while a value that fails
                // to parse seeds nothing.
                storedRank = Mathf.Clamp(parsedRank, 0, 6);
                hasStoredRank = true;
            }
            var schools = Schools;
            bool hasSchoolProgress = false;
            for (int i = 0; i < schools.Length; i++) {
                if (MagicProgressionStore.HasStoredRank(player.m_customData, schools[i])) hasSchoolProgress = true;
            }
            // Migration runs only when no school has its own stored rank, so existing per-school
            // progress is never overwritten. For example, a legacy rank of 3 with no school data
            // gives all nine schools rank 3.
            if (!hasSchoolProgress && hasStoredRank) {
                for (int i = 0; i < schools.Length; i++) MagicProgressionStore.ForceStoredRank(player.m_customData, schools[i], storedRank);
            }
            RefreshRankCache(player);
            MagicActionProvider.RefreshTalentUsage();
            // The controller is reset with mana for the new best rank, and cooldowns are restored
            // after the reset so they survive it.
            CastCtrl.ResetForCharacter(CalculateMaximumMana(player));
            UtilityCooldownStore.Restore(player, CastCtrl.State);
        }

        public int GetRank(Player player, MagicSchool school) { return MagicProgressionRuntime.GetRank(player, school); }

        /// <summary>
        /// Forces every school to one rank, clamped to 0 to 6 so a request of 8 becomes 6.
        /// </summary>
        public void SetRank(int rank)
        {
            if (rank < 0) rank = 0;
            if (rank > 6) rank = 6;
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return;
            // Binds first so the ranks below are written to, and cached for, the character that is
            // actually bound.
            if (!ReferenceEquals(player, _boundPlayer)) BindCharacter(player);
            var schools = Schools;
            for (int i = 0; i < schools.Length; i++) MagicProgressionStore.ForceStoredRank(player.m_customData, schools[i], rank);
            // The legacy key is kept in step with the per-school ranks.
            player.m_customData["MT.Magic.Rank"] = rank.ToString(CultureInfo.InvariantCulture);
            RefreshRankCache(player);
            CastCtrl.ResetForCharacter(CalculateMaximumMana(player));
            UtilityCooldownStore.Restore(player, CastCtrl.State);
        }

        /// <summary>
        /// Ignores any player that is not the local one; the max mana update does not refill eitr.
        /// </summary>
        public void RefreshRankCache(Player player) {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
            CurrentRank = MagicProgressionRuntime.GetBestRank(player);
            CastCtrl?.Mana.SetMaxMana(CalculateMaximumMana(player));
        }

        /// <summary>
        /// Uses the cached CurrentRank; the reserve skill level counts as 0 when that skill is not
        /// registered or there is no player.
        /// </summary>
        internal float BaseMana(Player player) {
            float reserveLevel = MagicReserveSkill.Reserve == Skills.SkillType.None || player == null ? 0f : player.GetSkillLevel(MagicReserveSkill.Reserve);
            return ManaRules.CalculateMaxMana(CurrentRank, reserveLevel);
        }

        /// <summary>
        /// Same formula as BaseMana, but it recomputes the best rank from the player instead of
        /// using the cache.
        /// </summary>
        private static float CalculateMaximumMana(Player player) {
            float reserveLevel = MagicReserveSkill.Reserve == Skills.SkillType.None || player == null ? 0f : player.GetSkillLevel(MagicReserveSkill.Reserve);
            return ManaRules.CalculateMaxMana(MagicProgressionRuntime.GetBestRank(player), reserveLevel);
        }

        /// <summary>
        /// Runs as a prefab handler and directly from OnEnable, so it resumes views and attaches
        /// presentation to players that already exist.
        /// </summary>
        private void PreloadCastPresentation()
        {
            Execution.CastingPresentation.CastingPresentationView.ResumeAll();
            var characters = MagicQuery.All;
            ChronosphereRpc.AttachExisting();
            foreach (var characterElement in characters) if (characterElement is Player playerElement) HumanoidMagicPresentation.Attach(playerElement);
            CastRunePresentation.Attach(gameObject);
            CastingAnimationCache.Preload();
            // Graphics-bound assets are skipped when there is no graphics device.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                GravityPresentationResources.Preload(transform);
                FireballHeatVolume.Preload();
                IceLanceImpactVisual.Preload();
                HumanoidLevitationAnimation.Load();
                CastingHum.Preload();
                RunicChant.Preload();
                ChronosphereAudio.Preload();
                ChronoStasisVisual.Preload();
            }
        }

        /// <summary>
        /// Each provider is registered only when it is built, not yet registered, and the
        /// foundation registry is available.
        /// </summary>
        private void RegisterFoundationProviders()
        {
            if (_actionRegistration == null && _actionProvider != null && MTFoundationPlugin.TryGetActions(out var actionRegistry))
                _actionRegistration = actionRegistry.Register(_actionProvider);
            if (_journalRegistration == null && _journalProvider != null && MTFoundationPlugin.TryGetJournal(out var journalRegistry))
                _journalRegistration = journalRegistry.Register(_journalProvider);
        }
    }

    /// <summary>Mana backed by the local player's eitr pool.</summary>
    internal sealed class PlayerEitrManaResource : IManaResource
    {
        /// <summary>
        /// Lower bound for the stored maximum; SetMaxMana(4) stores 10.
        /// </summary>
        private const float MinimumMaximumMana = 10f;

        private Player _player;
        private bool _transactionalPayment;
        private float _baseMaximumMana = 100f;

        /// <summary>
        /// Mana reads straight from the bound player's eitr; with no player, current mana is 0 and
        /// the maximum is the stored base.
        /// </summary>
        public float CurrentMana => _player != null ? _player.GetEitr() : 0f;
        public float MaxMana => _player != null ? _player.GetMaxEitr() : _baseMaximumMana;
        public float BaseMaximumMana => _baseMaximumMana;
        public bool IsTransactionalPayment => _transactionalPayment;

        internal void BindPlayer(Player player) => _player = player;

        /// <summary>
        /// NaN and infinite values are ignored; otherwise the base is stored, floored at the
        /// minimum.
        /// </summary>
        public void SetMaxMana(float newMax, bool fill = false) {
            if (float.IsNaN(newMax) || float.IsInfinity(newMax)) return;
            _baseMaximumMana = newMax < MinimumMaximumMana ? MinimumMaximumMana : newMax;
            // With fill, the player is topped up by the gap to the player's max eitr, ignoring
            // gaps of 0.01 or less.
            if (!fill || _player == null) return;
            float missing = MaxMana - CurrentMana;
            if (missing > 0.01f) _player.AddEitr(missing);
        }

        /// <summary>
        /// Does nothing; mana changes only through the player's eitr.
        /// </summary>
        public void Tick(float deltaTime) { }

        /// <summary>
        /// Rejects spending when there is no player or the cost is NaN, infinite or negative; a
        /// zero cost succeeds without touching eitr.
        /// </summary>
        public bool TryConsume(float cost) {
            if (_player == null || float.IsNaN(cost) || float.IsInfinity(cost) || cost < 0f) return false;
            if (cost <= 0f) return true;
            float before = _player.GetEitr();
            // A 0.001 tolerance lets 9.9995 eitr pay a cost of 10, since 9.9995 + 0.001 is not
            // below 10.
            if (before + 0.001f < cost) return false;
            // The flag is raised only while UseEitr runs and is cleared in finally even if it
            // throws, so readers of IsTransactionalPayment see true only during the payment.
            _transactionalPayment = true;
            try {
                _player.UseEitr(cost);
            } finally {
                _transactionalPayment = false;
            }
            // Success requires that eitr actually dropped, not only that the spend call returned.
            return _player.GetEitr() < before;
        }

        /// <summary>
        /// Only positive, finite amounts are added, and only when a player is bound.
        /// </summary>
        public void Restore(float amount) {
            if (_player == null || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            _player.AddEitr(amount);
        }

        /// <summary>
        /// Resetting sets the new maximum and refills eitr to it.
        /// </summary>
        public void Reset(float maxMana) => SetMaxMana(maxMana, true);
    }
}
