namespace PRIRONOR.Companions.Runtime;

using PRIRONOR.Companions.Life;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.World;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// A free band travels as a band. The band leader rolls a new camp once per roam epoch; any
/// member whose camp lies farther away takes the leader's newer epoch and moves its camp beside
/// the leader's.
/// </summary>
internal sealed class CompanionRoaming
{
    private static readonly int RoamEpochKey = StringExtensionMethods.GetStableHashCode("mt_aventurero_migra");
    private const float RoamCheckEvery = 20f;
    private const float BandRadius = 14f;

    private readonly CompanionNpc _owner;
    private float _nextRoam;

    internal CompanionRoaming(CompanionNpc owner) => _owner = owner;

    internal bool IsFreeRoamer => _owner.IsAdventurer && _owner.LeaderId == 0 && !_owner.Following
        && _owner.Anchored && !_owner.Resting
        && (_owner.Zdo?.GetInt(AdventurerMissionGroups.GroupKey, 0) ?? 0) == 0;

    internal void Tick(float now)
    {
        if (now < _nextRoam) return;
        // Up to 4 s of jitter keeps band members from all checking on the same frame.
        _nextRoam = now + RoamCheckEvery + Random.Range(0f, 4f);
        var zdo = _owner.Zdo;
        if (zdo == null || ZNet.instance == null || !IsFreeRoamer || _owner.InFight(now)) return;
        var epoch = CompanionOrderRules.RoamEpoch(ZNet.instance.GetTimeSeconds());
        var mine = zdo.GetLong(RoamEpochKey, -1L);
        // A first visit only records the current epoch, so a newly loaded companion does not move
        // right away.
        if (mine < 0)
        {
            zdo.Set(RoamEpochKey, epoch);
            return;
        }

        var leader = BandLeader();
        if (leader != _owner)
        {
            var theirs = leader.Zdo?.GetLong(RoamEpochKey, -1L) ?? -1L;
            var remote = leader.AnchorPoint;
            // A member moves only toward a newer epoch and only once its camp has drifted beyond
            // 14 m.
            if (theirs > mine && (remote - _owner.AnchorPoint).sqrMagnitude > BandRadius * BandRadius)
            {
                zdo.Set(RoamEpochKey, theirs);
                // The new camp is placed 2.5 m from the leader's camp, on the member's side of the
                // leader.
                MoveCamp(remote
                    + (_owner.transform.position - leader.transform.position).normalized * 2.5f);
            }
            return;
        }

        // The leader rolls a new camp only once per epoch and only while idle, solo or patrolling.
        var goal = _owner.CurrentGoal;
        // Because && binds tighter than ||, this returns when the epoch is not new or when a goal
        // other than Solo or Patrol is active.
        if (epoch <= mine || _owner.HasLifeGoal && goal != LifeGoal.Solo && goal != LifeGoal.Patrol) return;
        zdo.Set(RoamEpochKey, epoch);
        // The epoch is consumed even when no move happens, so each epoch gives about a 60% chance
        // to move.
        if (Random.value > 0.6f || !NewCamp(out var camp)) return;
        MoveCamp(camp);
    }

    /// <summary>
    /// The loaded free roamer with the smallest ZDO id among those whose camp or body lies
    /// within the band radius leads the band.
    /// </summary>
    private CompanionNpc BandLeader()
    {
        var leader = _owner;
        var leaderId = _owner.Zdo.m_uid;
        var anchor = _owner.AnchorPoint;
        var position = _owner.transform.position;
        foreach (var other in PartyRoster.Instance.Loaded)
        {
            if (other == null || other == _owner || other.Body == null || other.Body.IsDead()
                || !other.FreeRoamer || other.Zdo == null
                || (other.AnchorPoint - anchor).sqrMagnitude > BandRadius * BandRadius
                && (other.transform.position - position).sqrMagnitude > BandRadius * BandRadius) continue;
            var id = other.Zdo.m_uid;
            // Orders by UserID and then ID, so every member picks the same lowest id as leader.
            if (id.UserID > leaderId.UserID || id.UserID == leaderId.UserID && id.ID >= leaderId.ID) continue;
            leader = other;
            leaderId = id;
        }
        return leader;
    }

    private void MoveCamp(Vector3 camp)
    {
        var zdo = _owner.Zdo;
        if (zdo == null) return;
        // A running goal ends first so it does not keep steering toward the old camp.
        if (_owner.CurrentGoal != LifeGoal.None) _owner.EndGoal(1f);
        zdo.Set(CompanionKeys.Anchor, camp);
        _owner.ResetMotion();
    }


    /// <summary>A nearby safe camp (on land, no lava) for the band's move.</summary>
    private bool NewCamp(out Vector3 camp)
    {
        var at = _owner.AnchorPoint;
        camp = at;
        var zones = ZoneSystem.instance;
        var world = WorldGenerator.instance;
        if (zones == null || world == null || Character.InInterior(_owner.transform.position)) return false;
        for (var tries = 0; tries < 8; tries++)
        {
            // Up to 8 random points in a ring 35 to 75 m from the current camp.
            var candidate = at + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                * Vector3.forward * Random.Range(35f, 75f);
            if (world.GetBiome(candidate.x, candidate.z, 0.02f, true) == Heightmap.Biome.Ocean
                || !zones.GetGroundHeight(candidate, out var y) || y < zones.m_waterLevel + 1f) continue;
            candidate.y = y;
            if (!CompanionNpc.NoLava(candidate)) continue;
            camp = candidate;
            return true;
        }
        return false;
    }
}
