/*
 * Links guild expeditions to companion travel guides through routed RPCs. On the server,
 * ExpeditionGuideAdapter keeps one record per contract id. It rebroadcasts each leg to everybody
 * and tracks guide ids learned from saved objects, roster replies and facts.
 * GuildCompanionExpeditions registers the RPC handlers again whenever ZRoutedRpc.instance changes,
 * and ticks the adapter every 2 seconds. It acts on legs and orders only when the server sent
 * them. It forwards local travel facts to the server, where a return home, or the death of the
 * last known guide, ends the record and reports to the guild.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PRIRONOR.Embedded;
using UnityEngine;

namespace PRIRONOR.Guild.Companions;

internal sealed class ExpeditionGuideAdapter : PRIRONOR.Guild.Public.Expeditions.IExpeditionGuideProvider
{
    // Nearby clients create or identify the entities; the server authorises and
    // coordinates the full party.
    internal const string LegRpc = "MT_GuideLeg_v1";
    internal const string OrderRpc = "MT_GuideOrder_v1";
    internal const string FactRpc = "MT_GuideFact_v1";
    // Guide count and rank per company tier.
    private static readonly int[] GuidesPerCompany = { 2, 3, 3 };
    private static readonly int[] RankPerCompany = { 1, 3, 5 };
    /// <summary>
    /// Seconds between leg rebroadcasts. Tick runs only every 2 seconds, so a resend can come up to
    /// 2 seconds late.
    /// </summary>
    private const float ResendEvery = 10f;
    /// <summary>
    /// Per-contract state. Searched makes the saved-guide scan run once per record. Setting
    /// NextSend to 0 makes the next Tick send.
    /// </summary>
    private sealed class Active
    {
        internal PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideLeg Leg;
        internal float NextSend;
        internal bool Searched;
        internal readonly List<ZDOID> Guides = new();
    }
    private readonly Dictionary<string, Active> _active = new();
    private readonly List<ZDO> _scan = new(256);
    private readonly List<string> _keys = new();

    /// <summary>
    /// Only the company index is checked: 0 to 2 is Ready, anything else NoCompany. boardId is not
    /// read.
    /// </summary>
    public PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideAvailability Availability(string boardId, int company)
    {
        return company >= 0 && company < GuidesPerCompany.Length
            ? PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideAvailability.Ready
            : PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideAvailability.NoCompany;
    }

    public bool Start(PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideLeg leg)
    {
        if (leg == null || string.IsNullOrEmpty(leg.ContractId) || leg.Participants == null) return false;
        // Starting a contract that already has a record replaces its leg but keeps the known
        // guides and the Searched flag.
        if (!_active.TryGetValue(leg.ContractId, out Active a)) _active[leg.ContractId] = a = new();
        a.Leg = leg; a.NextSend = 0f;
        if (!a.Searched)
        {
            a.Searched = true;
            // Server restart: reattach authoritative saved guides from this party
            // rather than spawning replacements.
            FindSaved(leg.ContractId, a.Guides);
        }
        // Broadcasts at once. Send also sets the next resend 10 seconds later.
        Send(a);
        return true;
    }

    public void Order(string contractId, int generation, PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder order)
    {
        if (ZRoutedRpc.instance == null || contractId == null) return;
        // The order goes out as the integer of the mapped companion GuideOrder. Receivers drop
        // values that are not defined in that enum.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, OrderRpc,
            contractId, generation, (int)Map(order));
    }
    /// <summary>
    /// Stop only broadcasts Farewell. The record stays in _active until a fact removes it.
    /// </summary>
    public void Stop(string contractId, int generation)
        => Order(contractId, generation, PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder.Farewell);

    public bool TryGuidePosition(string contractId, Vector3 target, out Vector3 position)
    {
        position = Vector3.zero;
        if (contractId == null || !_active.TryGetValue(contractId, out Active a) || ZDOMan.instance == null) return false;
        float best = float.MaxValue;
        // The loop runs backwards so RemoveAt does not skip entries. It prunes ids whose object is
        // gone or now carries another contract.
        for (int i = a.Guides.Count - 1; i >= 0; i--)
        {
            ZDO z = ZDOMan.instance.GetZDO(a.Guides[i]);
            if (z == null || PRIRONOR.Companions.Public.Travel.CompanionTravelSession.ContractOf(z) != contractId)
            {
                a.Guides.RemoveAt(i);
                continue;
            }
            Vector3 p = z.GetPosition();
            // Only horizontal distance counts. With the target at the origin, a guide at (3, 50,
            // 4) scores 25 and beats one at (6, 0, 0), which scores 36.
            float dx = p.x - target.x, dz = p.z - target.z, d = dx * dx + dz * dz;
            if (d < best) { best = d; position = p; }
        }
        // Returns false when no valid guide remains.
        return best < float.MaxValue;
    }

    internal void Tick()
    {
        // Off the server, every record is dropped on each tick.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            // Only the server tracks active legs.
            _active.Clear();
            return;
        }
        _keys.Clear(); _keys.AddRange(_active.Keys);
        for (int i = 0; i < _keys.Count; i++)
        {
            var a = _active[_keys[i]];
            if (Time.time >= a.NextSend) Send(a);
        }
    }

    private void Send(Active a)
    {
        if (ZRoutedRpc.instance == null) return;
        a.NextSend = Time.time + ResendEvery;
        var l = a.Leg;
        // The write order here must match the read order in OnLeg exactly.
        var p = new ZPackage();
        p.Write(l.ContractId); p.Write(l.Generation); p.Write(l.OwnerPlayerId);
        p.Write(l.Gathering); p.Write(l.Target); p.Write(l.ExactTarget);
        // An out-of-range tier is clamped. Company 7 sends 3 guides of rank 5, and -1 sends 2 of
        // rank 1. The "first" flag is true while no guide is known, which lets the owner's client
        // create them.
        int company = Mathf.Clamp(l.Company, 0, GuidesPerCompany.Length - 1);
        p.Write(GuidesPerCompany[company]); p.Write(RankPerCompany[company]); p.Write(a.Guides.Count == 0);
        // Participants are capped at 6. An empty array sends 0, and OnLeg rejects that.
        int n = Math.Min(l.Participants.Length, 6); p.Write(n);
        for (int i = 0; i < n; i++) p.Write(l.Participants[i]);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, LegRpc, p);
    }

    private void FindSaved(string contract, List<ZDOID> into)
    {
        if (ZDOMan.instance == null) return;
        _scan.Clear();
        int cursor = 0;
        // The iterative query returns true once the scan is complete. Each pass advances the
        // cursor and appends to _scan, with at most 4096 passes.
        for (int pass = 0; pass < 4096; pass++)
        {
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                PRIRONOR.Companions.Public.Travel.CompanionTravelSession.PrefabName, _scan, ref cursor)) break;
        }
        for (int i = 0; i < _scan.Count; i++)
            if (_scan[i] != null && PRIRONOR.Companions.Public.Travel.CompanionTravelSession.ContractOf(_scan[i]) == contract
                && !into.Contains(_scan[i].m_uid)) into.Add(_scan[i].m_uid);
    }

    /// <summary>
    /// A roster id is accepted only if its object is loaded, owned by the sender, and carries the
    /// same contract.
    /// </summary>
    internal void OnRoster(long sender, string contract, ZDOID id)
    {
        if (contract == null || !_active.TryGetValue(contract, out Active a) || ZDOMan.instance == null) return;
        ZDO z = ZDOMan.instance.GetZDO(id);
        if (z == null || z.GetOwner() != sender ||
            PRIRONOR.Companions.Public.Travel.CompanionTravelSession.ContractOf(z) != contract) return;
        if (!a.Guides.Contains(id)) a.Guides.Add(id);
    }

    internal void OnFact(long sender, string contract, int generation,
        PRIRONOR.Companions.Public.Travel.CompanionTravelFact fact, ZDOID id)
    {
        // Facts for an unknown contract or a different generation are ignored.
        if (contract == null || !_active.TryGetValue(contract, out Active a) || a.Leg.Generation != generation)
            return;
        ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        // A fact about a live entity is accepted only from its current owner, and only for the
        // contract that the entity carries. A fact about an unloaded entity is accepted only if
        // that id is already a known guide.
        if (z != null && (z.GetOwner() != sender ||
            PRIRONOR.Companions.Public.Travel.CompanionTravelSession.ContractOf(z) != contract)) return;
        if (z == null && !a.Guides.Contains(id)) return;
        // Any fact other than GuideDied ends the record as BackHome.
        if (fact == PRIRONOR.Companions.Public.Travel.CompanionTravelFact.GuideDied)
        {
            a.Guides.Remove(id);
            // Companion continuity: a lost side becomes a lost expedition only
            // when every deployed guide is gone.
            if (a.Guides.Count != 0) return;
            _active.Remove(contract);
            PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Report(contract, generation,
                PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideFact.CompanyLost);
        }
        else
        {
            _active.Remove(contract);
            PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Report(contract, generation,
                PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideFact.BackHome);
        }
    }

    /// <summary>
    /// Any unlisted order maps to Go.
    /// </summary>
    internal static PRIRONOR.Companions.Travel.GuideOrder Map(PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder order)
    {
        switch (order)
        {
            case PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder.Wait:
                return PRIRONOR.Companions.Travel.GuideOrder.Wait;
            case PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder.Return:
                return PRIRONOR.Companions.Travel.GuideOrder.Return;
            case PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder.Farewell:
                return PRIRONOR.Companions.Travel.GuideOrder.Farewell;
            case PRIRONOR.Guild.Public.Expeditions.ExpeditionGuideOrder.Identified:
                return PRIRONOR.Companions.Travel.GuideOrder.Identified;
            default:
                return PRIRONOR.Companions.Travel.GuideOrder.Go;
        }
    }
}

/// <summary>
/// Requires the guild and companions plugins at these minimum versions.
/// </summary>
[BepInPlugin(Guid, "MT Guild Companions", Version)]
[BepInDependency("elriren.mt.guild", "0.4.34")]
[BepInDependency("elriren.mt.companions", "0.3.52")]
public sealed class GuildCompanionExpeditions : BaseUnityPlugin
{
    public const string Guid = "elriren.mt.guild.companions";
    public const string Version = "0.1.0";
    private const string RosterRpc = "MT_GuideRoster_v1";
    private readonly ExpeditionGuideAdapter _adapter = new();
    /// <summary>
    /// Contracts for which this client has already asked for guides to be created. It is cleared
    /// when a new RPC instance appears.
    /// </summary>
    private readonly HashSet<string> _created = new();
    private IDisposable _registration;
    private ZRoutedRpc _registeredOn;
    private float _nextTick;
    void OnEnable()
    {
        // The adapter and the fact handler stay registered only while the plugin is enabled.
        // OnDisable undoes both.
        _registration = PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Register(_adapter);
        PRIRONOR.Companions.Public.Travel.CompanionTravelSession.Fact += OnLocalFact;
    }
    void OnDisable()
    {
        PRIRONOR.Companions.Public.Travel.CompanionTravelSession.Fact -= OnLocalFact;
        _registration?.Dispose(); _registration = null;
    }
    void Update()
    {
        var rpc = ZRoutedRpc.instance;
        // A new ZRoutedRpc instance has none of the handlers, so all four are registered on it
        // again.
        if (rpc != null && !ReferenceEquals(rpc, _registeredOn))
        {
            _registeredOn = rpc; _created.Clear();
            rpc.Register<ZPackage>(ExpeditionGuideAdapter.LegRpc, OnLeg);
            rpc.Register<string,int,int>(ExpeditionGuideAdapter.OrderRpc, OnOrder);
            rpc.Register<string,int,int,ZDOID>(ExpeditionGuideAdapter.FactRpc, OnFact);
            rpc.Register<string,ZDOID>(RosterRpc, OnRoster);
        }
        // Attachment and revalidation is periodic, not a full guide-list pass
        // every Unity frame.
        if (Time.time >= _nextTick) { _nextTick = Time.time + 2f; _adapter.Tick(); }
    }

    /// <summary>
    /// On the server, a broadcast it sent to itself arrives with its own session id. On a client,
    /// only the server peer's uid passes.
    /// </summary>
    private static bool FromServer(long sender) => ZNet.instance != null &&
        (ZNet.instance.IsServer() ?
         sender == ZDOMan.GetSessionID() :
         ZNet.instance.GetServerPeer() != null && sender == ZNet.instance.GetServerPeer().m_uid);

    private void OnLeg(long sender, ZPackage p)
    {
        if (!FromServer(sender) || p == null) return;
        try
        {
            string contract = p.ReadString(); int generation = p.ReadInt(); long owner = p.ReadLong();
            Vector3 start = p.ReadVector3(), target = p.ReadVector3(); bool exact = p.ReadBool();
            int guides = p.ReadInt(); int rank = p.ReadInt(); bool first = p.ReadBool();
            int count = p.ReadInt();
            // Rejects packages with 1 to 6 outside the participant count or a contract id longer
            // than 64 characters. Read errors, such as a short package, are caught below and
            // logged.
            if (count < 1 || count > 6 || contract.Length > 64) return;
            long[] players = new long[count]; for (int i = 0; i < count; i++) players[i] = p.ReadLong();
            // Only the leg owner's client, near the start, creates the guides.
            Player local = Player.m_localPlayer;
            bool iAmOwner = local != null && local.GetPlayerID() == owner;
            // Only the owner creates guides, within 80 units of the start, while no guide is
            // known, and once per contract. Other clients still call Assign, with create set to
            // false.
            bool create = first && iAmOwner && !_created.Contains(contract) &&
                Vector3.Distance(local.transform.position, start) < 80f;
            // Marking the contract stops the 10-second resends from creating guides again while
            // "first" is still true, before the roster has reached the server.
            if (create) _created.Add(contract);
            PRIRONOR.Companions.Public.Travel.CompanionTravelSession.Assign(
                contract, generation, start, target, exact, players, guides, rank, create);
            // Each guide id is sent back to the leg's sender, which is the server. OnRoster checks
            // it there.
            PRIRONOR.Companions.Public.Travel.CompanionTravelSession.ReportRoster(contract, id =>
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RosterRpc, contract, id));
        }
        catch (Exception ex) { Logger.LogWarning("Guide leg rejected: " + ex.Message); }
    }
    private void OnOrder(long sender, string contract, int generation, int order)
    {
        // Drops orders from non-server senders, null contracts, and integers outside the enum.
        if (!FromServer(sender) || contract == null || !Enum.IsDefined(typeof(PRIRONOR.Companions.Travel.GuideOrder), order)) return;
        PRIRONOR.Companions.Public.Travel.CompanionTravelSession.Order(contract, generation,
            (PRIRONOR.Companions.Travel.GuideOrder)order);
    }
    // A presence's owner may be a travelling client rather than the server.
    // Forward its facts to the server.
    private void OnLocalFact(string contract, int generation,
        PRIRONOR.Companions.Public.Travel.CompanionTravelFact fact, ZDOID id)
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
        // A session id of 0 means no server is known, and the fact is dropped.
        long serverId = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() :
            ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0L;
        if (serverId != 0L)
            ZRoutedRpc.instance.InvokeRoutedRPC(serverId, ExpeditionGuideAdapter.FactRpc,
                contract, generation, (int)fact, id);
    }
    private void OnFact(long sender, string contract, int generation, int fact, ZDOID id)
    {
        // Facts are handled only on the server, and only if their value is defined in the fact
        // enum.
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            !Enum.IsDefined(typeof(PRIRONOR.Companions.Public.Travel.CompanionTravelFact), fact)) return;
        _adapter.OnFact(sender, contract, generation, (PRIRONOR.Companions.Public.Travel.CompanionTravelFact)fact, id);
    }
    private void OnRoster(long sender, string contract, ZDOID id)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        _adapter.OnRoster(sender, contract, id);
    }
}

/// <summary>
/// Because the prefix starts with "MT." and ends in a slash, Strip also gives the bare name for
/// these resources.
/// </summary>
internal static class ModuleResources
{
    internal const string Prefix = "MT.Guild.Companions/";
    internal static System.IO.Stream Open(Assembly assembly, string name) => EmbeddedResources.Open(assembly, name, Prefix);
    internal static string[] Names(Assembly assembly) => EmbeddedResources.Names(assembly, Prefix);
}
