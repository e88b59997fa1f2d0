/*
 * Acts as the BepInEx entry point: it builds the Foundation services when enabled, publishes them
 * through static TryGet accessors that read the single current instance, and tears them down when
 * disabled or destroyed. OnEnable constructs every service, adds the on-screen views only when a
 * graphics device exists, applies the Harmony patches, and only then records itself as current, so
 * the accessors return false until startup has fully succeeded. Stop runs on disable, on destroy
 * and after a failed start; it clears the current instance first and then disposes the services,
 * with focus disposal and unpatching placed in a finally block. It also owns Escape handling for
 * Foundation windows, recording the frame of each close so that the OnGUI path and the Menu.Update
 * prefix cannot dismiss two windows for one key press.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine.Rendering;
using PRIRONOR.Foundation.Actions;
using PRIRONOR.Foundation.Combat;
using PRIRONOR.Foundation.Construction;
using PRIRONOR.Foundation.Focus;
using PRIRONOR.Foundation.Lifecycle;
using PRIRONOR.Foundation.Movement;
using PRIRONOR.Foundation.Configuration;
using PRIRONOR.Foundation.Journal;
using PRIRONOR.Foundation.Npc;
using PRIRONOR.Foundation.Presentation;
using PRIRONOR.Foundation.World;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Foundation.Kernel
{
    // One active instance.
    [BepInPlugin(Guid, "MT Foundation", Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    public sealed class MTFoundationPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id, so UnpatchSelf in Stop removes only the patches applied
        /// under it.
        /// </summary>
        public const string Guid = "elriren.mt.foundation";
        public const string Version = "0.2.176";

        /// <summary>
        /// Set only after OnEnable has applied its patches and cleared early in Stop; every static
        /// accessor and Escape helper reads it.
        /// </summary>
        private static MTFoundationPlugin _current;
        /// <summary>
        /// Frame of the last Escape that closed a window or was reported consumed; any Escape
        /// within one frame after it counts as already handled.
        /// </summary>
        private int _escapeFrame = -1;
        private FocusCoordinator _focus;
        private MovementCoordinator _movement;
        private PRIRONOR.Foundation.Combat.WeaponEmpowermentService _empowerment;
        private PresentationLeaseRegistry _presentation;
        private ActionRegistry _actions;
        private ActionInputRouter _actionRouter;
        private JournalPageRegistry _journal;
        private JournalChronicleRegistry _journalChronicle;
        private NpcIntentService _npcIntents;
        private NpcHumanoidVisualService _npcHumanoidVisuals;
        private WorldCalendarService _worldCalendar;
        private AdventurerStandingService _adventurerStanding;
        private GuildDirectoryService _guildDirectory;
        private CompanionPartyService _companionParty;
        private NpcFactService _npcFacts;
        private ConversationRegistry _conversation;
        private WorldConstructionRegistry _worldConstruction;
        private WorldRecordService _worldRecord;
        private ReticleBarView _reticleBar;
        private Harmony _harmony;
        /// <summary>
        /// Bound once and kept across disable and enable cycles, so its change handler is attached
        /// only once.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<bool> _profile;

        public static bool TryGetFocus(out IFocusService focus)
        {
            focus = _current?._focus;
            return focus != null;
        }

        public static bool TryGetMovement(out IMovementService movement)
        {
            movement = _current?._movement;
            return movement != null;
        }

        private void Update()
        {
            // Batches promptly on every rendered frame instead of waiting for the
            // next fixed physics step.
            EntitySpawnTiming.Flush();
        }

        private void FixedUpdate()
        {
            // Ticks movement at the physics rate with the fixed step length; nothing runs before
            // OnEnable or after Stop clears the coordinator.
            _movement?.Tick(Time.fixedDeltaTime);
        }

        public static bool TryGetWeaponEmpowerment(out IWeaponEmpowermentService empowerment)
        {
            empowerment = _current?._empowerment;
            return empowerment != null;
        }

        public static bool TryGetPresentation(out IPresentationLeaseService presentation)
        {
            presentation = _current?._presentation;
            return presentation != null;
        }

        public static bool TryGetActions(out IActionRegistry actions)
        {
            actions = _current?._actions;
            return actions != null;
        }

        public static bool TryGetActionPacks(out IActionPackCoordinator packs)
        {
            // Returns the same ActionRegistry object as TryGetActions, exposed through its pack
            // coordinator interface.
            packs = _current?._actions;
            return packs != null;
        }

        public static bool TryGetActionRouter(out ActionInputRouter router)
        {
            router = _current?._actionRouter;
            return router != null;
        }

        public static bool TryGetJournal(out IJournalPageRegistry journal)
        {
            journal = _current?._journal;
            return journal != null;
        }

        public static bool TryGetJournalChronicle(out IJournalChronicleRegistry chronicle)
        {
            chronicle = _current?._journalChronicle;
            return chronicle != null;
        }

        public static bool TryGetNpcIntents(out INpcIntentService npcIntents)
        {
            npcIntents = _current?._npcIntents;
            return npcIntents != null;
        }

        public static bool TryGetNpcHumanoidVisuals(out INpcHumanoidVisualService visuals)
        {
            visuals = _current?._npcHumanoidVisuals;
            return visuals != null;
        }

        public static bool TryGetWorldCalendar(out IWorldCalendarService calendar)
        {
            calendar = _current?._worldCalendar;
            return calendar != null;
        }

        public static bool TryGetGuildDirectory(out IGuildDirectoryService directory)
        {
            directory = _current?._guildDirectory;
            return directory != null;
        }

        public static bool TryGetAdventurerStanding(out IAdventurerStandingService standing)
        {
            standing = _current?._adventurerStanding;
            return standing != null;
        }

        public static bool TryGetCompanionParty(out ICompanionPartyService party)
        {
            party = _current?._companionParty;
            return party != null;
        }

        public static bool TryGetNpcFacts(out INpcFactService facts)
        {
            facts = _current?._npcFacts;
            return facts != null;
        }

        public static bool TryGetConversation(out IConversationService conversation)
        {
            conversation = _current?._conversation;
            return conversation != null;
        }

        public static bool TryGetWorldRecord(out IWorldRecordService record)
        {
            record = _current?._worldRecord;
            return record != null;
        }

        public static bool TryGetReticleBar(out IReticleBarService bar)
        {
            // Reports no bar when the view was never added, which is the case without a graphics
            // device, or when Stop has disabled it.
            bar = _current != null && _current._reticleBar != null
                && _current._reticleBar.enabled
                ? _current._reticleBar
                : null;
            return bar != null;
        }

        internal static void NotifyNetworkStarted()
        {
            // Does nothing when no instance is current or no world record service exists.
            _current?._worldRecord?.OnNetworkStarted();
        }

        public static bool TryGetWorldConstruction(
            out IWorldConstructionService construction)
        {
            construction = _current?._worldConstruction;
            return construction != null;
        }

        private void OnEnable()
        {
            // A second enabled instance aborts startup before anything is built; re-enabling the
            // current instance is allowed.
            if (_current != null && _current != this)
            {
                throw new InvalidOperationException("Only one Foundation instance may be active.");
            }

            // Services that call into providers get ReportProviderFailure, so provider exceptions
            // are logged instead of escaping.
            _focus = new FocusCoordinator(
                new JotunnFocusInputGate(),
                ReportProviderFailure);
            _movement = new MovementCoordinator(
                new LocalPlayerMovementContext(),
                ReportProviderFailure);
            _empowerment = new PRIRONOR.Foundation.Combat.WeaponEmpowermentService(ReportProviderFailure);
            _presentation = new PresentationLeaseRegistry();
            _actions = new ActionRegistry(
                ReportProviderFailure,
                GetLocalPlayerCustomData);
            _actionRouter = new ActionInputRouter(_actions);
            _journal = new JournalPageRegistry(ReportProviderFailure);
            _journalChronicle = new JournalChronicleRegistry();
            _npcIntents = new NpcIntentService();
            _npcHumanoidVisuals = new NpcHumanoidVisualService(Logger);
            _worldCalendar = new WorldCalendarService();
            _adventurerStanding = new AdventurerStandingService();
            _guildDirectory = new GuildDirectoryService();
            _companionParty = new CompanionPartyService();
            _npcFacts = new NpcFactService();
            _conversation = new ConversationRegistry(ReportProviderFailure);
            _worldConstruction = new WorldConstructionRegistry();
            _worldRecord = new WorldRecordService(ReportProviderFailure);
            // Removed again in Stop, so repeated enable and disable cycles do not stack handlers.
            PrefabManager.OnVanillaPrefabsAvailable += TerrainFoundationService.Register;
            // A Null graphics device type means Unity is running without rendering, so no UI views
            // are created.
            if (SystemInfo.graphicsDeviceType
                != GraphicsDeviceType.Null)
            {
                // Reuses view components left on the object by an earlier enable instead of adding
                // duplicates.
                _reticleBar = GetComponent<ReticleBarView>()
                    ?? gameObject.AddComponent<ReticleBarView>();
                _reticleBar.enabled = true;
                if (GetComponent<RankUpNoticeView>() == null)
                    gameObject.AddComponent<RankUpNoticeView>();
            }
            _harmony = new Harmony(Guid);
            try
            {
                ModulePatches.Apply(_harmony, typeof(MTFoundationPlugin).Assembly, "MT.Foundation");
                // Published only once patching has succeeded; the steps after it already see this
                // instance as current, which ApplyProfiler's check relies on.
                _current = this;
                ActorEffectText.Load();
                NativeActorEffectPresentation.Enable();
                PerformanceSettings.Bind(Config);
                BindProfiler();
                Logger.LogInfo("MT Foundation " + Version + " initialized (focus, movement, presentation, actions, journal and NPC intents; v2 preview).");
            }
            catch
            {
                // Stop undoes whatever was set up, including any partial patches, before the
                // startup failure is rethrown.
                Stop();
                throw;
            }
        }

        private void BindProfiler()
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // The null guard limits the config entry and its SettingChanged handler to a single
            // binding across re-enables.
            if (_profile == null)
            {
                _profile = Config.Bind("Diagnostico", "PerfilRendimiento", false,
                    "Development profiler: inclusive timings for loaded plugin loops and Harmony callbacks, frame spikes, GC/memory, available CPU/GPU timings and network stats. Writes BepInEx/MT_Rendimiento.log every 10 s. Instrumentation adds overhead; disable for normal play.");
                _profile.SettingChanged += (_, __) => ApplyProfiler();
            }
            ApplyProfiler();
        }

        private void ApplyProfiler()
        {
            var p = GetComponent<FrameProfiler>();
            // The profiler runs only when the setting is on and this is the current instance;
            // otherwise an existing profiler is disabled, never destroyed.
            if (_profile != null && _profile.Value && _current == this)
            {
                if (p == null) gameObject.AddComponent<FrameProfiler>();
                else p.enabled = true;
            }
            else if (p != null)
            {
                p.enabled = false;
            }
        }

        private void OnDisable()
        {
            Stop();
        }

        private void Start()
        {
            // Unity calls Start once, after the first OnEnable, so config resets are applied a
            // single time per component.
            ModuleConfigReset.ApplyAll(Logger);
        }

        private void OnDestroy()
        {
            Stop();
            // Icons are cleared only on destroy, so they survive a disable and enable cycle.
            IconService.Clear();
        }

        private void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= TerrainFoundationService.Register;
            NativeActorEffectPresentation.Disable();
            var profiler = GetComponent<FrameProfiler>();
            if (profiler != null) profiler.enabled = false;
            NpcSpeechLayoutView.Clear();
            NameplateBadgeView.Clear();
            // Clearing the current instance before disposal makes every TryGet accessor fail while
            // services are being torn down.
            if (_current == this) _current = null;
            _empowerment?.Dispose();
            _empowerment = null;
            _presentation?.Dispose();
            _presentation = null;
            _actions?.Dispose();
            _actions = null;
            _actionRouter = null;
            _journal?.Dispose();
            _journal = null;
            _journalChronicle?.Dispose();
            _journalChronicle = null;
            _npcIntents?.Dispose();
            _npcIntents = null;
            _npcHumanoidVisuals = null;
            _worldCalendar = null;
            _adventurerStanding = null;
            _guildDirectory = null;
            _companionParty = null;
            _npcFacts?.Clear();
            _npcFacts = null;
            _conversation?.Clear();
            _conversation = null;
            _worldConstruction?.Dispose();
            _worldConstruction = null;
            _worldRecord?.Dispose();
            _worldRecord = null;
            if (_reticleBar != null) _reticleBar.enabled = false;
            try
            {
                // Movement is disposed inside try so that, even if it throws, focus still closes
                // its windows and the patches are still removed in the finally block.
                _movement?.Dispose();
            }
            finally
            {
                _focus?.Dispose();
                _focus = null;
                _movement = null;
                _harmony?.UnpatchSelf();
                _harmony = null;
            }
        }

        internal static void EndSession(FocusCloseReason reason)
        {
            var plugin = _current;
            if (plugin == null) return;
            // Character change and death map to matching movement reasons; every other focus
            // reason, Escape included, cancels movement as an invalid session.
            var movementReason = reason switch
            {
                FocusCloseReason.CharacterChanged => MovementStopReason.CharacterChanged,
                FocusCloseReason.PlayerDeath => MovementStopReason.PlayerDeath,
                _ => MovementStopReason.InvalidSession
            };
            var movement = plugin._movement;
            var focus = plugin._focus;
            try
            {
                movement?.Cancel(movementReason);
            }
            finally
            {
                // Windows are closed even if cancelling movement throws.
                focus?.CloseAll(reason);
            }
        }

        public static void NotifyEscapeConsumed()
        {
            // Lets other code that has consumed Escape hold off both the window closer and the
            // Menu.Update prefix for this frame and the next.
            if (_current != null) _current._escapeFrame = Time.frameCount;
        }

        public static bool EscapeConsumedRecently
        {
            get
            {
                // Example: an Escape handled at frame 100 reads as recent at frames 100 and 101
                // and expires at 102.
                return _current != null && Time.frameCount - _current._escapeFrame <= 1;
            }
        }

        public static bool HandleWindowEscapeEvent()
        {
            var current = Event.current;
            // Only IMGUI KeyDown events for Escape are considered; any other event returns false
            // untouched.
            if (current == null || current.type != EventType.KeyDown
                || current.keyCode != KeyCode.Escape)
                return false;
            if (!TryCloseTopWindow()) return false;
            // Using the event stops later IMGUI handlers from acting on the same Escape.
            current.Use();
            return true;
        }

        // Shared, arbitration-aware Escape dismissal for every Foundation-owned
        // root.
        internal static bool TryCloseTopWindow()
        {
            var plugin = _current;
            if (plugin == null) return false;
            int frame = Time.frameCount;
            // Returning true without closing anything tells both Escape paths that this press, or
            // one a frame earlier, was already handled.
            if (frame - plugin._escapeFrame <= 1) return true;
            if (plugin._focus == null || !plugin._focus.HasFocus) return false;
            // The frame is recorded before closing, so an Escape check made during a window's
            // Close, or on the next frame, sees it as consumed even if CloseTop then returns
            // false.
            plugin._escapeFrame = frame;
            return plugin._focus.CloseTop(FocusCloseReason.Escape);
        }

        private void ReportProviderFailure(Exception error)
        {
            // Errors from services and providers go to this plugin's BepInEx log.
            Logger.LogError(error);
        }

        private static System.Collections.Generic.IDictionary<string, string>
            GetLocalPlayerCustomData()
        {
            Player player = Player.m_localPlayer;
            // Yields null when there is no local player, and the action registry receives that
            // null.
            return player != null ? player.m_customData : null;
        }
    }
}
