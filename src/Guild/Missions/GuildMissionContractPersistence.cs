/*
 * Stores guild mission contracts, together with the guild's rank progress, as one string under
 * SaveKey in a string dictionary. Rank progress is kept as a half-point total plus a high-risk
 * merit flag. Every public mutator loads the whole list through TryLoad, changes it in memory and
 * writes it back through the private TrySave, so a change is stored only when the full list still
 * validates, and a failed call leaves the dictionary as it was. The text is a header row followed
 * by one row per contract, with fields separated by '|' and every string Base64-encoded so that
 * values cannot contain a separator. Updates to an existing contract must keep its fixed terms
 * (SameTerms) and follow the allowed state moves (CanTransition), and open contracts per player
 * and world are capped by the slot count for the highest rank among them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Guild.Missions
{
    public static class GuildMissionContractPersistence
    {
        /// <summary>
        /// Dictionary key under which the whole contract list and the rank progress are stored as a
        /// single string.
        /// </summary>
        public const string SaveKey = "PRIRONOR.Guild.v2.MissionContracts";
        /// <summary>
        /// Caps the stored list: TryLoad rejects a save with more contract rows, and TryAdd evicts
        /// the oldest closed contract to stay within it.
        /// </summary>
        public const int MaximumContracts = 24;
        /// <summary>
        /// Has the same value as GuildMissionContractRules.MaximumEvidencePerContract; parsing and
        /// validation both reject a contract holding more evidence IDs.
        /// </summary>
        public const int MaximumEvidencePerContract = 64;
        /// <summary>
        /// Limit in characters on the stored string, checked before splitting on load and after
        /// each appended row on save.
        /// </summary>
        public const int MaximumSerializedLength = 65536;

        /// <summary>
        /// Current header tag; its row also carries the half-point total and the merit flag, as in
        /// "GMC2|7|1".
        /// </summary>
        private const string Header = "GMC2";
        /// <summary>
        /// A save whose first row is exactly this tag has no rank fields, so it loads with zero
        /// points and no merit, and the next save rewrites it under Header.
        /// </summary>
        private const string LegacyHeader = "GMC1";
        /// <summary>
        /// Upper bound on the length of any stored text value after decoding, enforced by IsText.
        /// </summary>
        private const int MaximumTextLength = 256;
        /// <summary>
        /// Loads only the contracts and discards the rank progress.
        /// </summary>
        public static bool TryLoad(IDictionary<string, string> data, out List<GuildMissionContract> contracts)
        { return TryLoad(data, out contracts, out int _, out bool _); }

        /// <summary>
        /// Returns true with an empty list when the dictionary is null, the key is absent or the
        /// value is empty, so a fresh save behaves like an empty one. A malformed header, an
        /// oversized value, an unparsable row, a duplicate ContractId or an open-count overflow
        /// returns false.
        /// </summary>
        public static bool TryLoad(
            IDictionary<string, string> data,
            out List<GuildMissionContract> contracts,
            out int guildHalfPoints,
            out bool hasHighRiskMerit)
        {
            contracts = new List<GuildMissionContract>();
            guildHalfPoints = 0; hasHighRiskMerit = false;
            string serialized;
            if (data == null || !data.TryGetValue(SaveKey, out serialized) || string.IsNullOrEmpty(serialized))
                return true;
            // Checked before Split so that an oversized value is never broken into rows.
            if (serialized.Length > MaximumSerializedLength) return false;
            // Row 0 is the header; each later row is one contract.
            string[] rows = serialized.Split(new[] { '\n' });
            bool legacy = rows.Length > 0 &&
                string.Equals(rows[0], LegacyHeader, StringComparison.Ordinal);
            if (!legacy)
            {
                // A current header must split into exactly three parts: the tag, the half-point
                // total (digits only, so never negative) and "0" or "1" for the merit flag.
                string[] meta = rows.Length > 0 ? rows[0].Split('|') : Array.Empty<string>();
                if (meta.Length != 3 || !string.Equals(meta[0], Header, StringComparison.Ordinal) ||
                    !TryInt(meta[1], out guildHalfPoints) || !TryBool(meta[2], out hasHighRiskMerit)) return false;
            }
            // Twenty-four contracts make 25 rows, and anything beyond that fails. Blank rows count
            // here as well, because they are only skipped afterwards.
            if (rows.Length < 1 || rows.Length - 1 > MaximumContracts) return false;
            for (int index = 1; index < rows.Length; index++)
            {
                // Blank rows, such as the one a trailing newline leaves, are ignored.
                if (rows[index].Length == 0) continue;
                GuildMissionContract contract;
                // IDs are compared ordinally, so two IDs that differ only in case are distinct.
                if (!TryParseContract(rows[index], out contract) || ContainsId(contracts, contract.ContractId))
                {
                    // Clearing ensures a caller never receives a partly loaded list alongside
                    // false.
                    contracts.Clear(); return false;
                }
                contracts.Add(contract);
            }
            // Rejects a save in which some player and world pair has more open contracts than its
            // slot allowance, the same rule the private TrySave enforces.
            if (!OpenCountsWithinCapacity(contracts)) { contracts.Clear(); return false; }
            return true;
        }

        /// <summary>
        /// Saves a list supplied by the caller and keeps the stored rank progress. If a value is
        /// already stored but fails to load, the call returns false instead of replacing it,
        /// because the existing points and merit could not be read.
        /// </summary>
        public static bool TrySave(IDictionary<string, string> data, IList<GuildMissionContract> contracts)
        {
            int currentPoints = 0; bool currentMerit = false;
            string serialized;
            List<GuildMissionContract> current;
            if (data != null && data.TryGetValue(SaveKey, out serialized) && !string.IsNullOrEmpty(serialized) &&
                !TryLoad(data, out current, out currentPoints, out currentMerit)) return false;
            // With nothing stored, the points start at zero and the merit flag at false.
            return TrySave(data, contracts, currentPoints, currentMerit);
        }

        /// <summary>
        /// Serializes the list in order and writes it only after every contract passes, so on false
        /// the dictionary is unchanged.
        /// </summary>
        private static bool TrySave(
            IDictionary<string, string> data,
            IList<GuildMissionContract> contracts,
            int guildHalfPoints,
            bool hasHighRiskMerit)
        {
            // A negative total is refused; TryInt accepts digits only and could not read it back.
            if (data == null || contracts == null || contracts.Count > MaximumContracts || guildHalfPoints < 0) return false;
            var builder = new StringBuilder(Header).Append('|')
                .Append(guildHalfPoints.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(hasHighRiskMerit ? '1' : '0');
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract contract = contracts[index];
                // HasDuplicateId checks only earlier entries, so the first copy of an ID is
                // accepted and the second one fails the call.
                if (!IsValid(contract) || HasDuplicateId(contracts, index, contract.ContractId)) return false;
                // Uses candidate rank 0, so the allowance comes only from the ranks of the open
                // contracts already in the list for that player and world.
                if (IsOpen(contract.State) && CountOpen(contracts, contract.PlayerId, contract.WorldId) >
                    MaximumOpenForPlayerWorld(contracts, contract.PlayerId, contract.WorldId, 0))
                    return false;
                builder.Append('\n').Append(SerializeContract(contract));
                // The length is checked after each row, so a list that grows past
                // MaximumSerializedLength stops early.
                if (builder.Length > MaximumSerializedLength) return false;
            }
            data[SaveKey] = builder.ToString(); return true;
        }

        /// <summary>
        /// Appends a new contract to the stored list. A new open contract is refused when the
        /// player already holds as many open contracts in that world as the allowance. The
        /// allowance comes from the highest rank among those contracts and the new one's
        /// AcceptedRank. For example, if MaximumActiveContracts gives 3 for that rank and 3 are
        /// open, the add fails.
        /// </summary>
        public static bool TryAdd(IDictionary<string, string> data, GuildMissionContract contract)
        {
            List<GuildMissionContract> contracts; int guildHalfPoints; bool hasHighRiskMerit;
            if (!IsValid(contract) || !TryLoad(data, out contracts, out guildHalfPoints, out hasHighRiskMerit) || ContainsId(contracts, contract.ContractId)) return false;
            if (IsOpen(contract.State) && CountOpen(contracts, contract.PlayerId, contract.WorldId) >=
                MaximumOpenForPlayerWorld(contracts, contract.PlayerId, contract.WorldId, contract.AcceptedRank))
                return false;
            // When the list is full, the closed contract with the earliest AcceptedDay is dropped
            // to make room. If every stored contract is open, the add fails.
            if (contracts.Count >= MaximumContracts)
            {
                int removalIndex = FindOldestClosed(contracts); if (removalIndex < 0) return false;
                contracts.RemoveAt(removalIndex);
            }
            contracts.Add(contract);
            // The stored points and merit flag are written back unchanged.
            return TrySave(data, contracts, guildHalfPoints, hasHighRiskMerit);
        }

        /// <summary>
        /// Replaces the stored contract that has the same ContractId with an updated copy. The copy
        /// must keep every fixed term and be a permitted move from the stored state; an unknown ID
        /// returns false.
        /// </summary>
        public static bool TryReplace(IDictionary<string, string> data, GuildMissionContract contract)
        {
            List<GuildMissionContract> contracts; int guildHalfPoints; bool hasHighRiskMerit;
            if (!IsValid(contract) || !TryLoad(data, out contracts, out guildHalfPoints, out hasHighRiskMerit)) return false;
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract current = contracts[index];
                if (!string.Equals(current.ContractId, contract.ContractId, StringComparison.Ordinal)) continue;
                if (!SameTerms(current, contract) || !CanTransition(current, contract)) return false;
                contracts[index] = contract; return TrySave(data, contracts, guildHalfPoints, hasHighRiskMerit);
            }
            return false;
        }

        /// <summary>
        /// Stores a RewardClaimed contract and credits its rank points in one save, so the claim
        /// and the points persist together or not at all. CanTransition lets only an
        /// ObjectiveComplete copy move to RewardClaimed, so a contract that is already claimed
        /// cannot be credited twice.
        /// </summary>
        public static bool TryClaimAndAddRankProgress(
            IDictionary<string, string> data,
            GuildMissionContract claimedContract,
            int rankPoints,
            bool earnsHighRiskMerit)
        {
            List<GuildMissionContract> contracts;
            int guildHalfPoints;
            bool hasHighRiskMerit;
            if (claimedContract == null ||
                claimedContract.State != GuildMissionContractState.RewardClaimed ||
                rankPoints < 0 || !TryLoad(data, out contracts, out guildHalfPoints, out hasHighRiskMerit))
                return false;
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract current = contracts[index];
                if (!string.Equals(current.ContractId, claimedContract.ContractId, StringComparison.Ordinal))
                    continue;
                if (!SameTerms(current, claimedContract) || !CanTransition(current, claimedContract))
                    return false;
                contracts[index] = claimedContract;
                // Rank points are stored doubled, as half points, and saturate at int.MaxValue.
                // For example, 3 rank points add 6, while anything above int.MaxValue / 2 adds
                // int.MaxValue.
                int added = rankPoints > int.MaxValue / 2 ?
                    int.MaxValue : rankPoints * 2;
                // Saturating addition: a sum that would overflow becomes int.MaxValue instead of
                // wrapping to a negative value, which TrySave would reject.
                int updated = guildHalfPoints > int.MaxValue - added ?
                    int.MaxValue : guildHalfPoints + added;
                return TrySave(
                    data,
                    contracts,
                    updated,
                    hasHighRiskMerit || earnsHighRiskMerit);
            }
            return false;
        }

        /// <summary>
        /// Credits rank points without touching any contract; zero or negative amounts return
        /// false.
        /// </summary>
        public static bool TryAddPoints(IDictionary<string, string> data, int rankPoints)
        {
            List<GuildMissionContract> contracts;
            int guildHalfPoints;
            bool hasHighRiskMerit;
            if (rankPoints <= 0 || !TryLoad(data, out contracts, out guildHalfPoints, out hasHighRiskMerit))
                return false;
            int added = rankPoints > int.MaxValue / 2 ?
                int.MaxValue : rankPoints * 2;
            int updated = guildHalfPoints > int.MaxValue - added ?
                int.MaxValue : guildHalfPoints + added;
            return TrySave(data, contracts, updated, hasHighRiskMerit);
        }

        /// <summary>
        /// Stores a hunt contract that has just gained one evidence ID and adds one half point in
        /// the same save. The evidence ID must be new across every stored contract, not only this
        /// one. The updated copy must hold exactly one more evidence entry than the stored copy.
        /// </summary>
        public static bool TryRecordHuntEvidenceAndRankProgress(
            IDictionary<string, string> data,
            GuildMissionContract updatedContract,
            string evidenceId)
        {
            List<GuildMissionContract> contracts;
            int guildHalfPoints;
            bool hasHighRiskMerit;
            if (updatedContract == null || string.IsNullOrWhiteSpace(evidenceId) ||
                updatedContract.Mission == null ||
                updatedContract.Mission.Type != GuildMissionType.Hunt ||
                (updatedContract.State != GuildMissionContractState.InProgress &&
                    updatedContract.State != GuildMissionContractState.ObjectiveComplete) ||
                !updatedContract.HasEvidence(evidenceId) ||
                !TryLoad(data, out contracts, out guildHalfPoints, out hasHighRiskMerit))
                return false;
            // Rejects reuse of the evidence ID by any stored contract, including the target.
            for (int index = 0; index < contracts.Count; index++)
            {
                if (contracts[index].HasEvidence(evidenceId)) return false;
            }
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract current = contracts[index];
                if (!string.Equals(
                    current.ContractId,
                    updatedContract.ContractId,
                    StringComparison.Ordinal))
                    continue;
                // CanTransition requires every old ID to remain, and the count must grow by
                // exactly one, so the single new entry is evidenceId.
                if (!SameTerms(current, updatedContract) ||
                    !CanTransition(current, updatedContract) ||
                    updatedContract.AcceptedEvidence.Count !=
                        current.AcceptedEvidence.Count + 1)
                    return false;
                contracts[index] = updatedContract;
                // Each recorded hunt evidence is worth one half point, capped at int.MaxValue.
                int updated = guildHalfPoints < int.MaxValue ?
                    guildHalfPoints + 1 : int.MaxValue;
                return TrySave(data, contracts, updated, hasHighRiskMerit);
            }
            return false;
        }

        /// <summary>
        /// Reads the rank progress without changing anything; it returns false when the stored
        /// value fails to load.
        /// </summary>
        public static bool TryGetRankProgress(
            IDictionary<string, string> data,
            out int guildHalfPoints,
            out bool hasHighRiskMerit)
        {
            List<GuildMissionContract> contracts;
            return TryLoad(data, out contracts, out guildHalfPoints, out hasHighRiskMerit);
        }
        
        /// <summary>
        /// Lists the open contracts (Accepted, InProgress or ObjectiveComplete) for one player in
        /// one world, with the world compared ordinally. A non-positive player ID or a blank world
        /// ID returns false with an empty list.
        /// </summary>
        public static bool TryGetOpenContracts(IDictionary<string, string> data, long playerId, string worldId,
            out List<GuildMissionContract> openContracts)
        {
            openContracts = new List<GuildMissionContract>(); List<GuildMissionContract> contracts;
            if (playerId <= 0 || string.IsNullOrWhiteSpace(worldId) || !TryLoad(data, out contracts)) return false;
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract contract = contracts[index];
                if (contract.PlayerId == playerId && string.Equals(contract.WorldId, worldId, StringComparison.Ordinal) && IsOpen(contract.State))
                    openContracts.Add(contract);
            }
            return true;
        }

        /// <summary>
        /// Builds one row: ten fixed fields ending with the local biome count, then the biomes,
        /// then fifteen more fixed fields ending with the evidence count, then the evidence IDs.
        /// Base64 output never contains '|' or a newline, so encoded values cannot break a row.
        /// TryParseContract must read the fields in exactly this order.
        /// </summary>
        private static string SerializeContract(GuildMissionContract contract)
        {
            GuildMissionDefinition mission = contract.Mission;
            // 25 is the number of fixed fields; the variable-length biome and evidence lists are
            // added to it.
            var fields = new List<string>(25 + mission.LocalBiomes.Length + contract.AcceptedEvidence.Count);
            fields.Add(Encode(contract.ContractId)); fields.Add(contract.PlayerId.ToString(CultureInfo.InvariantCulture));
            fields.Add(contract.AcceptedRank.ToString(CultureInfo.InvariantCulture));
            fields.Add(Encode(contract.WorldId)); fields.Add(Encode(contract.BoardId));
            fields.Add(Encode(mission.Id)); fields.Add(((int)mission.Type).ToString(CultureInfo.InvariantCulture));
            fields.Add(mission.MinimumRank.ToString(CultureInfo.InvariantCulture)); fields.Add(mission.MaximumRank.ToString(CultureInfo.InvariantCulture));
            fields.Add(mission.LocalBiomes.Length.ToString(CultureInfo.InvariantCulture));
            // additional refers to the same list as fields, not a copy.
            var additional = fields;
            for (int index = 0; index < mission.LocalBiomes.Length; index++) additional.Add(Encode(mission.LocalBiomes[index]));
            additional.Add(Encode(mission.DestinationBiome)); additional.Add(((int)mission.PreferredSeasons).ToString(CultureInfo.InvariantCulture));
            additional.Add(mission.AllowOffSeason ? "1" : "0");
            additional.Add(mission.MinimumWorldProgress.ToString(CultureInfo.InvariantCulture));
            additional.Add(mission.MaximumWorldProgress.ToString(CultureInfo.InvariantCulture));
            additional.Add(mission.Reward.ToString(CultureInfo.InvariantCulture));
            additional.Add(Encode(mission.ObjectiveId));
            additional.Add(mission.ObjectiveCount.ToString(CultureInfo.InvariantCulture));
            additional.Add(Encode(mission.NarrativeKey));
            additional.Add(contract.AcceptedDay.ToString(CultureInfo.InvariantCulture));
            additional.Add(contract.ExpirationDay.ToString(CultureInfo.InvariantCulture));
            // Enums are written as their integer values, so reordering enum members would change
            // the meaning of stored rows.
            additional.Add(((int)contract.State).ToString(CultureInfo.InvariantCulture));
            additional.Add(contract.Progress.ToString(CultureInfo.InvariantCulture));
            additional.Add(Encode(contract.ResolutionReason));
            additional.Add(contract.AcceptedEvidence.Count.ToString(CultureInfo.InvariantCulture));
            for (int index = 0; index < contract.AcceptedEvidence.Count; index++) additional.Add(Encode(contract.AcceptedEvidence[index]));
            return string.Join("|", additional.ToArray());
        }

        /// <summary>
        /// Reads a row written by SerializeContract. Lengths are checked in stages because the
        /// counts of the two lists are stored inside the row. After the first ten fields there must
        /// be room for the biomes plus the fifteen following fixed fields, and after the evidence
        /// count the row must end exactly after the evidence. For example, 2 biomes and 3 evidence
        /// IDs make 10 + 2 + 15 + 3 = 30 fields.
        /// </summary>
        private static bool TryParseContract(string row, out GuildMissionContract contract)
        {
            contract = null; string[] fields = row.Split('|'); int index = 0;
            string contractId, worldId, boardId, missionId, destination, objective, narrative, reason; int rank, missionType, minRank, maxRank, localCount, seasons, minWorld, maxWorld, reward, objectiveCount, evidenceCount, selectedState, selectedProgress;
            long playerId, acceptedDay, expirationDay;
            // The accepted rank must be 0 to 6, and the biome count 0 to 16, before any biome is
            // read.
            if (fields.Length < 25 || !TryDecode(fields[index++], out contractId) || !TryLong(fields[index++], out playerId) ||
                !TryInt(fields[index++], out rank) || !TryDecode(fields[index++], out worldId) || !TryDecode(fields[index++], out boardId) ||
                !TryDecode(fields[index++], out missionId) || !TryInt(fields[index++], out missionType) || !TryInt(fields[index++], out minRank) ||
                !TryInt(fields[index++], out maxRank) || !TryInt(fields[index++], out localCount) || rank < 0 || rank > 6 || localCount < 0 || localCount > 16 || fields.Length < index + localCount + 15)
                return false;
            string[] localBiomes = new string[localCount];
            for (int entry = 0; entry < localCount; entry++) if (!TryDecode(fields[index++], out localBiomes[entry])) return false;
            if (!TryDecode(fields[index++], out destination) || !TryInt(fields[index++], out seasons) || !TryBool(fields[index++], out bool offSeason) ||
                !TryInt(fields[index++], out minWorld) || !TryInt(fields[index++], out maxWorld) || !TryInt(fields[index++], out reward) ||
                !TryDecode(fields[index++], out objective) || !TryInt(fields[index++], out objectiveCount) || !TryDecode(fields[index++], out narrative) ||
                !TryLong(fields[index++], out acceptedDay) || !TryLong(fields[index++], out expirationDay) || !TryInt(fields[index++], out selectedState) ||
                !TryInt(fields[index++], out selectedProgress) || !TryDecode(fields[index++], out reason) || !TryInt(fields[index++], out evidenceCount) ||
                evidenceCount < 0 || evidenceCount > MaximumEvidencePerContract || fields.Length != index + evidenceCount) return false;
            string[] evidence = new string[evidenceCount];
            for (int entry = 0; entry < evidenceCount; entry++)
            {
                // Evidence IDs must be non-blank and unique within the contract.
                if (!TryDecode(fields[index++], out evidence[entry]) || string.IsNullOrWhiteSpace(evidence[entry]))
                    return false;
                for (int previous = 0; previous < entry; previous++)
                    if (string.Equals(evidence[previous], evidence[entry], StringComparison.Ordinal))
                        return false;
            }
            // State integers outside 0 to 6 are rejected. Progress must fit the state: 0 for
            // Accepted, strictly between 0 and ObjectiveCount for InProgress, and exactly
            // ObjectiveCount for ObjectiveComplete and RewardClaimed. The other states allow any
            // value from 0 to ObjectiveCount.
            if (playerId <= 0 || string.IsNullOrWhiteSpace(contractId) || string.IsNullOrWhiteSpace(worldId) || string.IsNullOrWhiteSpace(boardId) ||
                acceptedDay < 0 || expirationDay <= acceptedDay || selectedState < 0 || selectedState > 6 || selectedProgress < 0 || selectedProgress > objectiveCount ||
                selectedState == (int)GuildMissionContractState.ObjectiveComplete && selectedProgress != objectiveCount ||
                selectedState == (int)GuildMissionContractState.RewardClaimed && selectedProgress != objectiveCount ||
                selectedState == (int)GuildMissionContractState.Accepted && selectedProgress != 0 ||
                selectedState == (int)GuildMissionContractState.InProgress && (selectedProgress <= 0 || selectedProgress >= objectiveCount) ||
                evidenceCount > MaximumEvidencePerContract)
                return false;
            var mission = new GuildMissionDefinition(missionId, (GuildMissionType)missionType, minRank, maxRank, localBiomes, destination, (GuildSeasonMask)seasons, offSeason, minWorld, maxWorld, reward, objective, objectiveCount, narrative);
            if (!mission.IsValid) return false;
            contract = new GuildMissionContract(contractId, playerId, rank, worldId, boardId, mission, acceptedDay, expirationDay, (GuildMissionContractState)selectedState, selectedProgress, reason, evidence);
            // Applies the per-contract checks that TrySave also uses, so a contract that loads
            // passes them again when saved.
            return IsValid(contract);
        }

        /// <summary>
        /// Per-contract rules shared by loading, saving and the mutators. They require a positive
        /// player ID, a rank from 0 to 6, text fields that are non-null and at most 256 characters,
        /// expiration after acceptance, progress that fits the state as in TryParseContract, and
        /// unique, non-blank evidence IDs.
        /// </summary>
        private static bool IsValid(GuildMissionContract contract)
        {
            if (contract == null || !contract.Mission.IsValid || contract.PlayerId <= 0 || contract.AcceptedRank < 0 || contract.AcceptedRank > 6 ||
                !IsText(contract.ContractId) || !IsText(contract.WorldId) || !IsText(contract.BoardId) || contract.AcceptedDay < 0 ||
                contract.ExpirationDay <= contract.AcceptedDay || contract.Progress < 0 || contract.Progress > contract.Mission.ObjectiveCount ||
                contract.AcceptedEvidence.Count > MaximumEvidencePerContract || !Enum.IsDefined(typeof(GuildMissionContractState), contract.State) ||
                ((contract.State == GuildMissionContractState.ObjectiveComplete || contract.State == GuildMissionContractState.RewardClaimed) && contract.Progress != contract.Mission.ObjectiveCount) ||
                contract.State == GuildMissionContractState.Accepted && contract.Progress != 0 ||
                contract.State == GuildMissionContractState.InProgress && (contract.Progress <= 0 || contract.Progress >= contract.Mission.ObjectiveCount) || !IsText(contract.ResolutionReason))
                return false;
            for (int index = 0; index < contract.Mission.LocalBiomes.Length; index++)
                if (!IsText(contract.Mission.LocalBiomes[index])) return false;
            for (int index = 0; index < contract.AcceptedEvidence.Count; index++)
            {
                string evidenceId = contract.AcceptedEvidence[index];
                if (!IsText(evidenceId) || string.IsNullOrWhiteSpace(evidenceId)) return false;
                for (int previous = 0; previous < index; previous++)
                    if (string.Equals(contract.AcceptedEvidence[previous], evidenceId, StringComparison.Ordinal))
                        return false;
            }
            return true;
        }
        /// <summary>
        /// Null fails; an empty string passes.
        /// </summary>
        private static bool IsText(string value) { return value != null && value.Length <= MaximumTextLength; }
        /// <summary>
        /// Open contracts count against the slot allowance. Any other state counts as closed and
        /// can be evicted by FindOldestClosed.
        /// </summary>
        private static bool IsOpen(GuildMissionContractState state) { return state == GuildMissionContractState.Accepted || state == GuildMissionContractState.InProgress || state == GuildMissionContractState.ObjectiveComplete; }
        private static int CountOpen(IList<GuildMissionContract> contracts, long playerId, string worldId)
        {
            int count = 0; for (int index = 0; index < contracts.Count; index++)
                if (contracts[index].PlayerId == playerId && IsOpen(contracts[index].State) && string.Equals(contracts[index].WorldId, worldId, StringComparison.Ordinal)) ++count;
            return count;
        }
        /// <summary>
        /// The allowance comes from the highest AcceptedRank among the pair's open contracts and
        /// candidateRank, so one high-rank open contract raises the limit for all of them. For
        /// example, open contracts at ranks 1 and 3 with candidate 2 use rank 3.
        /// </summary>
        private static int MaximumOpenForPlayerWorld(
            IList<GuildMissionContract> contracts,
            long playerId,
            string worldId,
            int candidateRank = 0)
        {
            int highestRank = candidateRank;
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract contract = contracts[index];
                if (contract.PlayerId == playerId && IsOpen(contract.State) && string.Equals(contract.WorldId, worldId, StringComparison.Ordinal))
                    highestRank = Math.Max(highestRank, contract.AcceptedRank);
            }
            return GuildMissionContractRules.MaximumActiveContracts(highestRank);
        }
        /// <summary>
        /// Checks the pair of every open contract; pairs are recounted once per contract, which the
        /// 24-contract cap keeps small.
        /// </summary>
        private static bool OpenCountsWithinCapacity(IList<GuildMissionContract> contracts)
        {
            for (int index = 0; index < contracts.Count; index++)
            {
                GuildMissionContract contract = contracts[index];
                if (IsOpen(contract.State) && CountOpen(contracts, contract.PlayerId, contract.WorldId) >
                    MaximumOpenForPlayerWorld(contracts, contract.PlayerId, contract.WorldId, 0)) return false;
            }
            return true;
        }
        /// <summary>
        /// Returns -1 when every contract is open. On an equal AcceptedDay the earlier list entry
        /// wins, because a later one must be strictly older to replace it.
        /// </summary>
        private static int FindOldestClosed(IList<GuildMissionContract> contracts)
        {
            int removalIndex = -1; long oldestDay = long.MaxValue;
            for (int index = 0; index < contracts.Count; index++)
            {
                if (IsOpen(contracts[index].State) || contracts[index].AcceptedDay >= oldestDay) continue;
                oldestDay = contracts[index].AcceptedDay; removalIndex = index;
            }
            return removalIndex;
        }
        /// <summary>
        /// Compares everything fixed at acceptance: player, rank, both days, world, board and every
        /// mission field, including the biome list in order. The caller matches ContractId, while
        /// State, Progress, ResolutionReason and evidence may change.
        /// </summary>
        private static bool SameTerms(GuildMissionContract current, GuildMissionContract updated)
        {
            GuildMissionDefinition left = current.Mission; GuildMissionDefinition right = updated.Mission;
            if (current.PlayerId != updated.PlayerId || current.AcceptedRank != updated.AcceptedRank || current.AcceptedDay != updated.AcceptedDay ||
                current.ExpirationDay != updated.ExpirationDay || !string.Equals(current.WorldId, updated.WorldId, StringComparison.Ordinal) ||
                !string.Equals(current.BoardId, updated.BoardId, StringComparison.Ordinal) || !string.Equals(left.Id, right.Id, StringComparison.Ordinal) ||
                left.Type != right.Type || left.MinimumRank != right.MinimumRank || left.MaximumRank != right.MaximumRank ||
                !string.Equals(left.DestinationBiome, right.DestinationBiome, StringComparison.Ordinal) ||
                left.PreferredSeasons != right.PreferredSeasons || left.AllowOffSeason != right.AllowOffSeason ||
                left.MinimumWorldProgress != right.MinimumWorldProgress || left.MaximumWorldProgress != right.MaximumWorldProgress ||
                left.Reward != right.Reward || !string.Equals(left.ObjectiveId, right.ObjectiveId, StringComparison.Ordinal) ||
                left.ObjectiveCount != right.ObjectiveCount || !string.Equals(left.NarrativeKey, right.NarrativeKey, StringComparison.Ordinal) || left.LocalBiomes.Length != right.LocalBiomes.Length)
                return false;
            for (int index = 0; index < left.LocalBiomes.Length; index++) if (!string.Equals(left.LocalBiomes[index], right.LocalBiomes[index], StringComparison.Ordinal)) return false;
            return true;
        }
        /// <summary>
        /// Progress and the evidence count may only grow, and they must grow together: an update
        /// that adds progress without evidence, or evidence without progress, is refused. Every
        /// stored evidence ID must still be present in the update.
        /// </summary>
        private static bool CanTransition(GuildMissionContract current, GuildMissionContract updated)
        {
            if (updated.Progress < current.Progress ||
                updated.AcceptedEvidence.Count < current.AcceptedEvidence.Count)
                return false;
            bool increasedProgress = updated.Progress > current.Progress;
            bool increasedEvidence = updated.AcceptedEvidence.Count >
                current.AcceptedEvidence.Count;
            if (increasedProgress != increasedEvidence) return false;
            for (int index = 0; index < current.AcceptedEvidence.Count; index++)
            {
                bool found = false;
                for (int update = 0; update < updated.AcceptedEvidence.Count; update++)
                    if (string.Equals(current.AcceptedEvidence[index], updated.AcceptedEvidence[update], StringComparison.Ordinal))
                    {
                        found = true;
                        break;
                    }
                if (!found) return false;
            }
            // Accepted may move to InProgress, ObjectiveComplete, Cancelled, Failed or
            // ResolvedExternally, and InProgress may also stay InProgress. ObjectiveComplete may
            // only become RewardClaimed, and every other state is final.
            switch (current.State)
            {
                case GuildMissionContractState.Accepted:
                    return updated.State == GuildMissionContractState.InProgress ||
                        updated.State == GuildMissionContractState.ObjectiveComplete ||
                        updated.State == GuildMissionContractState.Cancelled ||
                        updated.State == GuildMissionContractState.Failed ||
                        updated.State == GuildMissionContractState.ResolvedExternally;
                case GuildMissionContractState.InProgress:
                    return updated.State == GuildMissionContractState.InProgress ||
                        updated.State == GuildMissionContractState.ObjectiveComplete ||
                        updated.State == GuildMissionContractState.Cancelled ||
                        updated.State == GuildMissionContractState.Failed ||
                        updated.State == GuildMissionContractState.ResolvedExternally;
                case GuildMissionContractState.ObjectiveComplete:
                    return updated.State == GuildMissionContractState.RewardClaimed;
                default:
                    return false;
            }
        }
        private static bool ContainsId(IList<GuildMissionContract> contracts, string id)
        { for (int index = 0; index < contracts.Count; index++) if (string.Equals(contracts[index].ContractId, id, StringComparison.Ordinal)) return true; return false; }
        private static bool HasDuplicateId(IList<GuildMissionContract> contracts, int currentIndex, string id)
        { for (int index = 0; index < currentIndex; index++) if (string.Equals(contracts[index].ContractId, id, StringComparison.Ordinal)) return true; return false; }
        /// <summary>
        /// Null is stored as an empty string, so it loads back as empty rather than null.
        /// </summary>
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        private static bool TryDecode(string encoded, out string value)
        { value = string.Empty; try { value = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); return IsText(value); } catch (FormatException) { return false; } }
        /// <summary>
        /// NumberStyles.None allows digits only, with no sign, spaces or separators, so negative
        /// values never parse.
        /// </summary>
        private static bool TryInt(string value, out int result) { return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result); }
        private static bool TryLong(string value, out long result) { return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result); }
        /// <summary>
        /// Only "1" and "0" are accepted.
        /// </summary>
        private static bool TryBool(string value, out bool result) { result = value == "1"; return result || value == "0"; }
    }
}
