/*
 * Wires the guild mod into the game and the foundation plugin. Awake builds the mission
 * presentation, the journal provider, the contract store and the hunt evidence service, adds the
 * windows only when a graphics device is present, and hooks prefab registration. OnEnable and
 * OnDisable are a pair: Enable registers follower links, the conversation, the journal, standing,
 * the directory, the news record, Harmony patches and perception rules, skipping any already held,
 * and Disable disposes them and clears the fields. Prefab registration runs once, guarded by a
 * flag, and then hooks camp location registration. Update ticks the guild subsystems each frame,
 * and the public methods open the board, mailbox or enrollment and record kills.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Encounters;
using PRIRONOR.Guild.Expeditions.Runtime;
using PRIRONOR.Guild.Guards;
using PRIRONOR.Guild.Journal;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Mail;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Missions.Bounties;
using PRIRONOR.Guild.News;
using PRIRONOR.Guild.Persistence;
using PRIRONOR.Guild.Postings;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Guild.UI;
using PRIRONOR.Guild.World;

#pragma warning disable CS0618
namespace PRIRONOR.Guild.Kernel;

[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[BepInDependency("elriren.mt.foundation", "0.2.176")]
[BepInPlugin(Guid, "MT Guild", Version)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class MTGuildPlugin : BaseUnityPlugin, IAdventurerStandingProvider
{
    public const string Guid = "elriren.mt.guild";
    public const string Version = "0.4.118";
    /// <summary>
    /// Set in Awake and OnEnable; cleared only if it still points to this instance.
    /// </summary>
    internal static MTGuildPlugin? Current { get; private set; }
    private readonly GuildMembershipStore _membership = new();
    private readonly GuildExpeditionService _expeditionService = new();
    internal GuildMembershipStore Membership => _membership;
    private IDisposable? _followerLinks;
    private IDisposable? _followerStealth;
    private bool _prefabsRegistered;
    private bool _locationsRegistered;
    private GuildCampCellSpawner? _campSpawner;
    private GuildMissionJournalPageProvider? _missionJournalProvider;
    private GuildMissionPresentation? _missionPresentation;
    private GuildMissionBoardWindow? _boardWindow;
    private GuildMailboxWindow? _mailboxWindow;
    private GuildEnrollmentWindow? _enrollmentWindow;
    private IJournalPageRegistration? _missionJournalRegistration;
    private IDisposable? _standingRegistration;
    private IDisposable? _conversationRegistration;
    private IDisposable? _directoryRegistration;
    private IDisposable? _newsRecordRegistration;
    private GuildMissionContractStore? _missionContractStore;
    private GuildMissionHuntEvidenceService? _huntEvidenceService;
    private Harmony? _harmony;
    private IDisposable[]? _perceptionRules;
    /// <summary>
    /// OpenMissionBoard counts the keys that are set, giving 0 to 7 bosses.
    /// </summary>
    internal static readonly string[] BossProgressKeys =
    {
        "defeated_eikthyr",
        "defeated_gdking",
        "defeated_bonemass",
        "defeated_dragon",
        "defeated_goblinking",
        "defeated_queen",
        "defeated_fader"
    };
    /// <summary>
    /// Time.time at which encounter power is next published.
    /// </summary>
    private float _nextPowerPublish;
    /// <summary>
    /// Tolerates null entries, and clears the array so OnEnable can register new rules.
    /// </summary>
    private void DisposePerceptionRules()
    {
        if (_perceptionRules is null)
            return;
        for (var i = 0; i < _perceptionRules.Length; i++)
            _perceptionRules[i]?.Dispose();
        _perceptionRules = null;
    }

    private void Awake()
    {
        Current = this;
        Tr.Load();
        GuildBanditStatusPresentation.Initialize();
        _missionPresentation = new GuildMissionPresentation(_expeditionService);
        _missionJournalProvider = new GuildMissionJournalPageProvider(_missionPresentation);
        // Unsubscribed in OnDestroy.
        Membership.Changed += _missionJournalProvider.NotifyChanged;
        // In batch mode or without graphics the windows stay null, so OpenMissionBoard returns
        // false and the other window calls are skipped.
        if (!Application.isBatchMode && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            _boardWindow = gameObject.AddComponent<GuildMissionBoardWindow>();
            _mailboxWindow = gameObject.AddComponent<GuildMailboxWindow>();
            _enrollmentWindow = gameObject.AddComponent<GuildEnrollmentWindow>();
        }
        _missionContractStore = new GuildMissionContractStore();
        _huntEvidenceService = new GuildMissionHuntEvidenceService(_missionContractStore);
        // Detached again in OnDisable.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
    }
    /// <summary>
    /// Windows and the camp spawner are only disabled, not destroyed, so OnEnable can turn them
    /// back on.
    /// </summary>
    private void OnDisable()
    {
        _followerLinks?.Dispose();
        _followerLinks = null;
        _followerStealth?.Dispose();
        _followerStealth = null;
        GuildBanditStatusPresentation.Disable();
        GuildGuardBadges.Disable();
        GuildBanditBadges.Disable();
        if (ReferenceEquals(Current, this))
            Current = null;
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
        ZoneManager.OnVanillaLocationsAvailable -= RegisterCampLocation;
        _prefabsRegistered = false;
        _locationsRegistered = false;
        _missionJournalRegistration?.Dispose();
        _missionJournalRegistration = null;
        _standingRegistration?.Dispose();
        _conversationRegistration?.Dispose();
        _conversationRegistration = null;
        _directoryRegistration?.Dispose();
        _directoryRegistration = null;
        _standingRegistration = null;
        _newsRecordRegistration?.Dispose();
        _newsRecordRegistration = null;
        _boardWindow?.Close(FocusCloseReason.PluginDisabled);
        if (_boardWindow is not null) _boardWindow.enabled = false;
        _mailboxWindow?.Close(FocusCloseReason.PluginDisabled);
        if (_mailboxWindow is not null) _mailboxWindow.enabled = false;
        _enrollmentWindow?.Close(FocusCloseReason.PluginDisabled);
        if (_enrollmentWindow is not null) _enrollmentWindow.enabled = false;
        // Passing null gives the presentation no player.
        _missionPresentation?.Refresh(null);
        if (_campSpawner is not null) _campSpawner.enabled = false;
        DisposePerceptionRules();
        // Clearing _harmony makes the next OnEnable patch again and re-register the perception
        // rules.
        _harmony?.UnpatchSelf();
        _harmony = null;
    }
    private void OnEnable()
    {
        _followerLinks = FollowerLinks.Register(GuildFollowerLinks.Instance);
        _followerStealth = FollowerStealth.Register(GuildFollowerLinks.Instance);
        GuildBanditStatusPresentation.Enable();
        Current = this;
        GuildGuardBadges.Enable();
        GuildBanditBadges.Enable();
        GuildUiText.Invalidate();
        // Each foundation service is registered only when not already held and when the foundation
        // offers it; if it is unavailable the field stays null and the next enable tries again.
        if (_conversationRegistration is null &&
            MTFoundationPlugin.TryGetConversation(out var conversationService))
            _conversationRegistration =
                conversationService.Register(new GuildGuardConversation(), -10);
        if (_boardWindow is not null) _boardWindow.enabled = true;
        if (_mailboxWindow is not null) _mailboxWindow.enabled = true;
        if (_enrollmentWindow is not null) _enrollmentWindow.enabled = true;
        // If patching throws, the partial patches are removed and _harmony is reset before
        // rethrowing, so the perception rules are not registered and a later enable retries.
        if (_harmony is null)
        {
            _harmony = new Harmony(Guid);
            try
            {
                ModulePatches.Apply(_harmony, typeof(MTGuildPlugin).Assembly, "MT.Guild");
            }
            catch
            {
                _harmony.UnpatchSelf();
                _harmony = null;
                throw;
            }
            _perceptionRules = new IDisposable[]
            {
                NpcPerceptionRules.Register(
                    new BanditFollowerTargetRule(),
                    30),
                NpcPerceptionRules.Register(
                    new BanditSmokeSightRule(),
                    10)
            };
        }
        if (_missionJournalRegistration is null &&
            MTFoundationPlugin.TryGetJournal(out var journalRegistry))
            _missionJournalRegistration =
                journalRegistry.Register(_missionJournalProvider);
        if (_standingRegistration is null &&
            MTFoundationPlugin.TryGetAdventurerStanding(out var standings))
            _standingRegistration = standings.Register(this);
        if (_directoryRegistration is null &&
            MTFoundationPlugin.TryGetGuildDirectory(out var directory))
            _directoryRegistration = directory.Register(new GuildCampDirectory());
        _newsRecordRegistration ??= GuildNewsManager.RegisterRecord();
        // The camp spawner exists only once RegisterPrefabs has run; on re-enable it is
        // re-initialized, and the lair spawner is re-linked or added.
        if (_campSpawner is not null)
        {
            _campSpawner.enabled = true;
            _campSpawner.Initialize(Logger);
            var lairSpawner = GetComponent<GuildLairCellSpawner>();
            if (lairSpawner is null)
                lairSpawner = gameObject.AddComponent<GuildLairCellSpawner>();
            lairSpawner.Initialize(_campSpawner);
        }
    }
    private void OnDestroy()
    {
        OnDisable();
        GuildBanditStatusPresentation.Shutdown();
        if (_missionJournalProvider is not null)
            Membership.Changed -= _missionJournalProvider.NotifyChanged;
        if (ReferenceEquals(Current, this))
            Current = null;
    }
    /// <summary>
    /// Power is published at most once a second: at Time.time 10.2 the next publish is due at 11.2.
    /// </summary>
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (Time.time >= _nextPowerPublish)
        {
            _nextPowerPublish = Time.time + 1f;
            GuildEncounterPower.Publish(player);
        }
        _missionPresentation?.Refresh(player);
        // Posting boards need the network instance, and scouts and expeditions need a player and
        // the world calendar; the expedition authority ticks every frame.
        if (ZNet.instance is not null) GuildPostingBoard.Tick(player);
        GuildBountyHunt.Tick(player);
        if (player is not null && MTFoundationPlugin.TryGetWorldCalendar(out var calendar))
        {
            GuildScoutService.Tick(player, calendar.CurrentDate.Day);
            ExpeditionClient.Tick(player, calendar.CurrentDate.Day);
        }

        ExpeditionAuthority.Tick();
    }

    /// <summary>
    /// The bounty, kill reward, ascent and boss reward steps always run; the return value reflects
    /// only the hunt evidence record, and is false when that service is absent.
    /// </summary>
    internal bool RecordHuntEvidence(Player player, string targetPrefab,
        string targetBiome, string evidenceId, long worldDay,
        int level, bool bandit)
    {
        GuildBountyManager.OnPrefabDefeated(player, targetPrefab);
        GuildKillRewards.Record(player, _missionContractStore, targetPrefab, targetBiome,
            level, bandit, worldDay);
        GuildAscent.RecordKill(player, targetPrefab);
        GuildBossRewards.Check(player);
        return _huntEvidenceService is not null &&
            _huntEvidenceService.Record(player, targetPrefab, targetBiome, evidenceId,
                worldDay);
    }

    /// <summary>
    /// Awards half the rank's contract points, at least 1: 5 points give 2, and 1 point gives 0,
    /// raised to 1. Returns 0 for unenrolled players, an unknown rank or a failed add.
    /// </summary>
    public int GrantSupplierReputation(Player? player)
    {
        if (player is null || !_membership.IsEnrolled(player) ||
            !TryGetRank(player, out var rank))
            return 0;
        var points = Math.Max(1,
            GuildRankProgressionRules.RankPointsForContract(rank) / 2);
        return AddStandingPoints(player, points, GuildHistoryKind.Supplier) ? points : 0;
    }

    /// <summary>
    /// False when the contract store has not been created.
    /// </summary>
    internal bool AddStandingPoints(Player player, int points,
        GuildHistoryKind kind = GuildHistoryKind.Other,
        string detail = "") =>
        _missionContractStore is not null &&
        _missionContractStore.TryAddPoints(player, points, kind, detail);
    /// <summary>
    /// rank stays 0 whenever false is returned, including for players who are not enrolled.
    /// </summary>
    public bool TryGetRank(Player? player, out int rank)
    {
        rank = 0;
        if (!_membership.IsEnrolled(player) || _missionContractStore is null ||
            !_missionContractStore.TryGetRankProgress(player,
                out var completed, out var eligible))
            return false;
        rank = GuildAscent.Rank(player, completed, eligible);
        return true;
    }

    internal void RecordExpeditionDiscovery() =>
        _expeditionService?.TryRecordDiscovery();

    /// <summary>
    /// Only the live local player with a board, a calendar, a network instance, a presentation and
    /// a window gets through. Non-members are sent to enrollment instead.
    /// </summary>
    internal bool OpenMissionBoard(Player? player, Transform? boardTransform)
    {
        if (player is null || player != Player.m_localPlayer ||
            player.IsDead() || boardTransform is null ||
            !MTFoundationPlugin.TryGetWorldCalendar(out var calendar) ||
            ZNet.instance is null || _missionPresentation is null ||
            _boardWindow is null)
            return false;
        // Any open board is closed before a new context is set.
        _boardWindow.Close(FocusCloseReason.UserDismissed);
        if (_membership.State(player) != GuildEnrollmentState.Member)
            return OpenEnrollment(player, boardTransform);
        var worldId = ZNet.instance.GetWorldUID()
            .ToString(CultureInfo.InvariantCulture);
        // Rounded board X and Z: a board at (123.6, -45.2) gives "124:-45".
        var positionKey = $"{Mathf.RoundToInt(boardTransform.position.x).ToString(CultureInfo.InvariantCulture)}:{Mathf.RoundToInt(boardTransform.position.z).ToString(CultureInfo.InvariantCulture)}";
        var biome = player.GetCurrentBiome().ToString();
        var bosses = 0;
        var zoneSystem = ZoneSystem.instance;
        if (zoneSystem is not null)
            for (var i = 0; i < BossProgressKeys.Length; i++)
                if (zoneSystem.GetGlobalKey(BossProgressKeys[i]))
                    bosses++;
        GuildBossRewards.Check(player);
        var rank = 0;
        int adventurerCompleted;
        bool adventurerEligible;
        if (_missionContractStore is not null &&
            _missionContractStore.TryGetRankProgress(player,
                out adventurerCompleted, out adventurerEligible))
        {
            // Entry is evaluated before the rank is read; without rank progress the rank stays 0.
            GuildAscent.EvaluateEntry(player, adventurerCompleted, adventurerEligible);
            rank = GuildAscent.Rank(player, adventurerCompleted, adventurerEligible);
        }
        var offerContext = new GuildOfferContext(worldId, positionKey,
            calendar.CurrentDate.Day, rank, bosses, new[] { biome });
        _missionPresentation.SetBoardContext(player, boardTransform, offerContext);
        if (_boardWindow.Open(player, boardTransform, _missionPresentation))
            return true;
        // When the window refuses to open, the board context just stored is cleared.
        _missionPresentation.ClearBoardContext();
        return false;
    }

    /// <summary>
    /// The callback routes back into OpenMissionBoard, which sends a player who is still not a
    /// member back to enrollment.
    /// </summary>
    internal bool OpenEnrollment(Player? player, Transform? anchor) =>
        _enrollmentWindow is not null &&
        _enrollmentWindow.Open(player, anchor, _membership,
            (enrolled, board) => OpenMissionBoard(enrolled, board));

    internal bool OpenMailbox(Player? player, Transform? mailboxTransform)
    {
        if (player is null || player != Player.m_localPlayer || player.IsDead() ||
            mailboxTransform is null || _mailboxWindow is null)
            return false;
        // Returns true without opening the window when the registration check fails, so the call
        // still counts as handled.
        if (!GuildServiceAccess.RequireRegistration(player))
            return true;
        // Rank advancement is checked before the mailbox opens.
        if (TryGetRank(player, out var currentRank))
            GuildMailService.CheckRankAdvancement(player, currentRank);
        return _mailboxWindow.Open(player, mailboxTransform);
    }
    /// <summary>
    /// Components are added only when missing, and the camp spawner is created once and
    /// re-initialized; camp location registration is hooked only after every prefab registrar has
    /// run.
    /// </summary>
    private void RegisterPrefabs()
    {
        if (_prefabsRegistered)
            return;
        _prefabsRegistered = true;
        GuildGuardPrefabRegistrar.Register(Logger);
        GuildBountyManager.RegisterPrefabs(Logger);
        GuildBanditSpawner.RegisterPrefabs(Logger);
        GuildBanditLairs.RegisterPrefabs(Logger);
        if (GetComponent<GuildBanditSpawner>() is null)
            gameObject.AddComponent<GuildBanditSpawner>();
        GuildCampAnchorPrefabRegistrar.Register(Logger);
        GuildCampGatePrefabRegistrar.Register(Logger);
        GuildMissionBoardPrefabRegistrar.Register(Logger);
        GuildCourierCore.Register(Logger);
        GuildServicePrefabRegistrar.Register(Logger);
        if (_campSpawner is null)
            _campSpawner = gameObject.AddComponent<GuildCampCellSpawner>();
        _campSpawner.Initialize(Logger);
        if (GetComponent<GuildLairCellSpawner>() is null)
            gameObject.AddComponent<GuildLairCellSpawner>().Initialize(_campSpawner);
        ZoneManager.OnVanillaLocationsAvailable += RegisterCampLocation;
    }
    private void RegisterCampLocation()
    {
        if (_locationsRegistered)
            return;
        // The flag is set only when camp registration succeeds; otherwise the handler stays hooked
        // and retries on the next event. The port registration result is not checked.
        if (!GuildCampLocationRegistrar.Register(Logger))
            return;
        GuildPortLocationRegistrar.Register(Logger);
        _locationsRegistered = true;
        ZoneManager.OnVanillaLocationsAvailable -= RegisterCampLocation;
    }
}
