/*
 * Reads and writes a player's guild mission contracts and rank progress, stored in the player's
 * custom data, through GuildMissionContractPersistence. TryGetOpenContracts caches the parsed
 * contracts per player and raw serialized string, and caches the filtered open list per world, so
 * repeated reads of unchanged data skip parsing. Every successful write invalidates the whole
 * cache. Writes that change rank compare half points and rank before and after the write to log
 * history and announce promotions. Writes require the local owner of a living player with a
 * positive id and a running ZNet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.News;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Guild.UI;
using UnityEngine;
namespace PRIRONOR.Guild.Persistence
{
    internal sealed class GuildMissionContractStore
    {
        private readonly GuildMembershipStore _membership = new GuildMembershipStore();
        /// <summary>
        /// Sentinel for no world seen yet, so a real UID on the first read counts as a world
        /// change.
        /// </summary>
        private long _cachedWorldUid = long.MinValue;
        private string _cachedWorldId = string.Empty;
        /// <summary>
        /// This same instance is handed to callers, so its contents change whenever the cache is
        /// rebuilt or invalidated.
        /// </summary>
        private readonly List<GuildMissionContract> _cachedOpenContracts = new List<GuildMissionContract>(3);
        private bool _corruptDataReported;
        private Player _cachedPlayer;
        private string _cachedSerialized;
        private List<GuildMissionContract> _cachedContracts;
        private int _cachedRankHalfPoints;
        private bool _cachedHasHighRiskMerit;
        /// <summary>
        /// Set when parsing failed for the cached player and raw string, so the same bad value is
        /// not parsed again.
        /// </summary>
        private bool _cacheLoadFailed;
        internal bool TryGetOpenContracts(Player player, out IReadOnlyList<GuildMissionContract> contracts)
        {
            // Assigned before any early return, so callers still receive the shared list on
            // failure, which may be empty or stale.
            contracts = _cachedOpenContracts;
            if (!CanWrite(player)) { return false; }
            long worldUid = ZNet.instance.GetWorldUID();
            bool worldChanged = _cachedWorldUid != worldUid;
            if (worldChanged)
            {
                _cachedWorldUid = worldUid;
                _cachedWorldId = worldUid.ToString(CultureInfo.InvariantCulture);
            }
            string raw = player.m_customData.TryGetValue(
                "PRIRONOR.Guild.v2.MissionContracts", out string value) ? value : string.Empty;
            // A reference comparison and an ordinal string comparison detect a different player or
            // any edit to the stored value.
            bool sourceChanged = !ReferenceEquals(player, _cachedPlayer)
                || !string.Equals(raw, _cachedSerialized, StringComparison.Ordinal);
            // Repeated reads of the same corrupt value fail at once without reparsing, and the
            // warning is logged only once.
            if (_cacheLoadFailed && !sourceChanged)
            {
                ReportCorruptData();
                return false;
            }
            if (_cachedContracts is null || sourceChanged)
            {
                if (!GuildMissionContractPersistence.TryLoad(player.m_customData,
                        out _cachedContracts, out _cachedRankHalfPoints,
                        out _cachedHasHighRiskMerit))
                {
                    // Player and raw value are recorded even on failure, so the _cacheLoadFailed
                    // check above recognises the same input on the next call.
                    _cachedPlayer = player;
                    _cachedSerialized = raw;
                    _cachedContracts = null;
                    _cacheLoadFailed = true;
                    ReportCorruptData();
                    return false;
                }
                _cachedPlayer = player;
                _cachedSerialized = raw;
                _cacheLoadFailed = false;
                _corruptDataReported = false;
                // Freshly parsed contracts force the open list to be rebuilt even when the world
                // is unchanged.
                worldChanged = true;
            }
            if (worldChanged) { RebuildOpenContracts(player.GetPlayerID()); }
            contracts = _cachedOpenContracts;
            return true;
        }

        private void RebuildOpenContracts(long playerId)
        {
            _cachedOpenContracts.Clear();
            if (_cachedContracts is null) { return; }
            for (int i = 0; i < _cachedContracts.Count; ++i)
            {
                GuildMissionContract entry = _cachedContracts[i];
                // Kept only when owned by this player in the current world and not claimed,
                // cancelled, failed or resolved externally.
                if (entry.PlayerId != playerId
                    || !string.Equals(entry.WorldId, _cachedWorldId, StringComparison.Ordinal)
                    || entry.State == GuildMissionContractState.RewardClaimed
                    || entry.State == GuildMissionContractState.Cancelled
                    || entry.State == GuildMissionContractState.Failed
                    || entry.State == GuildMissionContractState.ResolvedExternally)
                {
                    continue;
                }
                _cachedOpenContracts.Add(entry);
            }
        }

        internal bool TryAccept(Player player, GuildMissionContract contract)
        {
            // Of the write methods, only accepting checks guild enrollment; updates and claims
            // check ownership alone.
            if (!_membership.IsEnrolled(player)
                || !OwnsContract(player, contract)
                || !GuildMissionContractPersistence.TryAdd(player.m_customData, contract))
            {
                return false;
            }
            // Dropping the cache makes the next read reparse the changed custom data instead of
            // serving stale contracts.
            InvalidateCache();
            return true;
        }
        internal bool TryUpdate(Player player, GuildMissionContract contract)
        {
            if (!OwnsContract(player, contract)
                || !GuildMissionContractPersistence.TryReplace(player.m_customData, contract))
            {
                return false;
            }
            InvalidateCache();
            return true;
        }
        internal bool TryClaimAndAddRankProgress(Player player, GuildMissionContract contract,
            int rankPoints, bool earnsHighRiskMerit)
        {
            // Rank and half points are captured before the write so the changes after it can be
            // logged and compared.
            int previousRank = RankOf(player), previousHalf = HalfOf(player);
            if (!OwnsContract(player, contract)
                || !GuildMissionContractPersistence.TryClaimAndAddRankProgress(player.m_customData,
                    contract, rankPoints, earnsHighRiskMerit))
            {
                return false;
            }
            InvalidateCache();
            // The logged amount is the half-point difference, e.g. 10 before and 14 after records
            // 4.
            LogGain(player, previousHalf, GuildHistoryKind.Contract, contract.Mission.Type.ToString());
            AnnouncePromotion(player, previousRank);
            return true;
        }
        internal bool TryAddPoints(Player player, int rankPoints, GuildHistoryKind kind = GuildHistoryKind.Other, string detail = "")
        {
            int previousRank = RankOf(player), previousHalf = HalfOf(player);
            if (!CanWrite(player)
                || !GuildMissionContractPersistence.TryAddPoints(player.m_customData, rankPoints))
            {
                return false;
            }
            InvalidateCache();
            LogGain(player, previousHalf, kind, detail);
            AnnouncePromotion(player, previousRank);
            return true;
        }
        internal bool TryRecordHuntEvidenceAndRankProgress(Player player,
            GuildMissionContract contract, string evidenceId)
        {
            int previousRank = RankOf(player), previousHalf = HalfOf(player);
            if (!OwnsContract(player, contract)
                || !GuildMissionContractPersistence.TryRecordHuntEvidenceAndRankProgress(
                    player.m_customData, contract, evidenceId))
            {
                return false;
            }
            InvalidateCache();
            LogGain(player, previousHalf, GuildHistoryKind.Hunt, contract.Mission.ObjectiveId);
            AnnouncePromotion(player, previousRank);
            return true;
        }
        internal bool TryGetRankProgress(Player player, out int halfPoints,
            out bool hasHighRiskMerit)
        {
            halfPoints = 0; hasHighRiskMerit = false;
            // Goes through TryGetOpenContracts to reload the cache, which also fills the rank
            // fields read next.
            if (!CanWrite(player) || !TryGetOpenContracts(player, out _)) { return false; }
            halfPoints = _cachedRankHalfPoints; hasHighRiskMerit = _cachedHasHighRiskMerit;
            return true;
        }

        /// <summary>
        /// A failed read yields 0, so if the read before a write fails, the logged gain is the full
        /// current half points.
        /// </summary>
        private int HalfOf(Player player)
        { return TryGetRankProgress(player, out int half, out _) ? half : 0; }
        private void LogGain(Player player, int previousHalf, GuildHistoryKind kind, string detail)
        {
            GuildHistory.Record(player, kind, HalfOf(player) - previousHalf, detail);
        }

        private int RankOf(Player player)
        {
            // -1 marks an unknown rank, which AnnouncePromotion treats as having no previous rank.
            return TryGetRankProgress(player, out int half, out bool merit)
                ? GuildAscent.Rank(player, half, merit) : -1;
        }
        private static readonly string[] RankLetters = { "F", "E", "D", "C", "B", "A", "S" };
        private void AnnouncePromotion(Player player, int previousRank)
        {
            int rank = RankOf(player);
            // Announces only a rise from a known rank to one that has a letter, e.g. rank 2 to 3
            // shows C. Ranks of 7 or more pass silently.
            if (previousRank >= 0 && rank > previousRank && rank < RankLetters.Length)
            {
                string letter = RankLetters[rank];
                GuildNewsManager.RecordWorldNews("rango", player.GetPlayerName(), letter);
                GuildHistory.Record(player, GuildHistoryKind.Promotion, 0, letter);
                GuildRankUpNotice.Show(player, rank);
            }
        }

        private static bool OwnsContract(Player player, GuildMissionContract contract)
        {
            // The world id is compared as the invariant-culture string of the current world UID,
            // the same format as the cached world id.
            return CanWrite(player) && contract != null
                && contract.PlayerId == player.GetPlayerID()
                && string.Equals(contract.WorldId, CurrentWorldId(), StringComparison.Ordinal);
        }
        private static bool CanWrite(Player player)
        {
            return player != null && !player.IsDead() && player.IsOwner()
                && player.m_customData != null && player.GetPlayerID() > 0L
                && ZNet.instance != null;
        }
        private static string CurrentWorldId()
        { return ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture); }

        private void InvalidateCache()
        {
            // Every data field is reset, including the failure and reporting flags. The world UID
            // and id are kept because they describe the world, not the stored data.
            _cachedPlayer = null;
            _cachedSerialized = null;
            _cachedContracts = null;
            _cachedRankHalfPoints = 0;
            _cachedHasHighRiskMerit = false;
            _cachedOpenContracts.Clear();
            _cacheLoadFailed = false;
            _corruptDataReported = false;
        }

        private void ReportCorruptData()
        {
            // The warning is emitted at most once until a successful load or an invalidation
            // resets the flag.
            if (_corruptDataReported) { return; }
            _corruptDataReported = true;
            Debug.LogWarning("MT.Guild mission contract data could not be read or safely updated; the original save value was preserved.");
        }
    }
}
