/*
 * Represents an accepted contract as an immutable snapshot. The constructor clamps rank, days and
 * progress, and copies the mission and evidence array, so values the caller still holds cannot
 * change it later. A state change goes through With, which builds a new contract and runs the same
 * clamps. The Mission getter returns a fresh clone on every read.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Guild.Missions {
    /// <summary>An accepted guild contract. Its mission definition is cloned on construction.</summary>
    public sealed class GuildMissionContract {
        private readonly string[] _acceptedEvidence;
        private readonly GuildMissionDefinition _mission;
        public string ContractId { get; }
        public long PlayerId { get; }
        public int AcceptedRank { get; }
        public string WorldId { get; }
        public string BoardId { get; }
        /// <summary>
        /// Each read allocates a new definition, so changing the returned copy leaves the contract
        /// untouched.
        /// </summary>
        public GuildMissionDefinition Mission => Clone(_mission);
        public long AcceptedDay { get; }
        public long ExpirationDay { get; }
        public GuildMissionContractState State { get; }
        public int Progress { get; }
        public string ResolutionReason { get; }
        public IReadOnlyList<string> AcceptedEvidence => Array.AsReadOnly(_acceptedEvidence);

        internal GuildMissionContract(string contractId, long playerId, int acceptedRank, string worldId, string boardId, GuildMissionDefinition mission, long acceptedDay, long expirationDay, GuildMissionContractState state, int progress, string resolutionReason, string[] acceptedEvidence) {
            ContractId = contractId ?? string.Empty;
            PlayerId = playerId;
            // Clamped to 0 to 6. For example, 9 becomes 6 and -1 becomes 0.
            AcceptedRank = Math.Max(0, Math.Min(6, acceptedRank));
            WorldId = worldId ?? string.Empty;
            BoardId = boardId ?? string.Empty;
            _mission = Clone(mission);
            AcceptedDay = Math.Max(0, acceptedDay);
            // Expiration is never earlier than acceptance. For example, accepted on day 10 with
            // expiration 5 gives expiration day 10.
            ExpirationDay = Math.Max(AcceptedDay, expirationDay);
            State = state;
            // Reads _mission, so a non-null mission is required. With an objective count of 8,
            // progress 12 becomes 8 and -3 becomes 0.
            Progress = Math.Max(0, Math.Min(_mission.ObjectiveCount, progress));
            ResolutionReason = resolutionReason ?? string.Empty;
            // A null evidence array becomes an empty one. Otherwise the array is copied, so the
            // caller's array can change without affecting the contract.
            _acceptedEvidence = acceptedEvidence == null ? new string[0] : (string[])acceptedEvidence.Clone();
        }

        internal bool HasEvidence(string evidenceId) {
            // Linear scan with ordinal, case-sensitive matching.
            for (int index = 0; index < _acceptedEvidence.Length; index++) if (string.Equals(_acceptedEvidence[index], evidenceId, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Keeps the identity and day fields and replaces only the state, progress, reason and
        /// evidence. The new contract clones the mission again.
        /// </summary>
        internal GuildMissionContract With(GuildMissionContractState state, int progress, string reason, string[] acceptedEvidence) {
            return new GuildMissionContract(ContractId, PlayerId, AcceptedRank, WorldId, BoardId, _mission, AcceptedDay, ExpirationDay, state, progress, reason, acceptedEvidence);
        }

        internal static GuildMissionDefinition Clone(GuildMissionDefinition mission) {
            if (mission == null) return null;
            // LocalBiomes is the only field given a new array. The remaining fields are strings or
            // values and are passed through as they are.
            return new GuildMissionDefinition(mission.Id, mission.Type, mission.MinimumRank, mission.MaximumRank, (string[])mission.LocalBiomes.Clone(), mission.DestinationBiome, mission.PreferredSeasons, mission.AllowOffSeason, mission.MinimumWorldProgress, mission.MaximumWorldProgress, mission.Reward, mission.ObjectiveId, mission.ObjectiveCount, mission.NarrativeKey);
        }
    }
}
