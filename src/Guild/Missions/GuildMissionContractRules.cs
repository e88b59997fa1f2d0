/*
 * Creates a contract from an offer and produces updated contract copies for evidence, reward
 * claims, cancellation, external resolution and expiry. Each Try method returns false and leaves
 * updated equal to the input when the move is not allowed; otherwise it returns a new contract
 * built with With. Nothing is stored here, and GuildMissionContractPersistence applies its own
 * transition checks when a result is saved.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    public static class GuildMissionContractRules
    {
        /// <summary>
        /// Has the same value as the persistence cap on evidence per contract.
        /// </summary>
        public const int MaximumEvidencePerContract = 64;

        /// <summary>
        /// The offer must pass GuildMissionOfferRules.Select on its own for the current context;
        /// failing that, only a TravelContract offer that qualifies for travel is accepted. The
        /// contract records the player's current rank, world, board and day, and starts Accepted
        /// with zero progress. expirationDay must be later than the current day.
        /// </summary>
        public static bool TryAccept(GuildMissionOffer offer, GuildOfferContext context, long playerId, string contractId, long expirationDay, out GuildMissionContract contract)
        {
            contract = null;
            if (offer.Mission == null || !offer.Mission.IsValid || context == null || playerId <= 0 || string.IsNullOrWhiteSpace(contractId) ||
                string.IsNullOrWhiteSpace(context.WorldId) || string.IsNullOrWhiteSpace(context.BoardId) || expirationDay <= context.WorldDay)
                return false;
            if (GuildMissionOfferRules.Select(new[] { offer.Mission }, context, 1).Count == 0)
            {
                if (offer.Reason != GuildOfferReason.TravelContract ||
                    !GuildMissionExecutableOfferRules.QualifiesForTravel(
                        offer.Mission,
                        context))
                    return false;
            }
            contract = new GuildMissionContract(contractId, playerId, context.PlayerRank, context.WorldId, context.BoardId, offer.Mission,
                context.WorldDay, expirationDay, GuildMissionContractState.Accepted, 0, string.Empty, null);
            return true;
        }

        public static int MaximumActiveContracts(int rank)
        {
            return GuildAscentRules.ContractSlots(rank);
        }

        /// <summary>
        /// Adds one evidence ID plus amount progress, clamped at ObjectiveCount, and reaching the
        /// count sets ObjectiveComplete. For example, with count 5 and progress 3, amount 4 gives 5
        /// and ObjectiveComplete, while amount 1 gives 4 and InProgress. The world day must lie
        /// between AcceptedDay and ExpirationDay inclusive, and the objective ID must match
        /// ordinally.
        /// </summary>
        public static bool TryApplyEvidence(GuildMissionContract contract, string evidenceId, string objectiveId, int amount, long worldDay, out GuildMissionContract updated)
        {
            updated = contract;
            if (!CanProgress(contract, worldDay) || string.IsNullOrWhiteSpace(evidenceId) || amount <= 0 || !string.Equals(contract.Mission.ObjectiveId, objectiveId, StringComparison.Ordinal) ||
                contract.HasEvidence(evidenceId) || contract.AcceptedEvidence.Count >= MaximumEvidencePerContract)
                return false;
            var evidence = new string[contract.AcceptedEvidence.Count + 1];
            for (int index = 0; index < contract.AcceptedEvidence.Count; index++) evidence[index] = contract.AcceptedEvidence[index];
            evidence[evidence.Length - 1] = evidenceId;
            int progress = Math.Min(contract.Mission.ObjectiveCount, contract.Progress + amount);
            GuildMissionContractState state = progress >= contract.Mission.ObjectiveCount ? GuildMissionContractState.ObjectiveComplete : GuildMissionContractState.InProgress;
            updated = contract.With(state, progress, string.Empty, evidence);
            return true;
        }

        public static bool TryClaimReward(GuildMissionContract contract, out GuildMissionContract updated)
        {
            updated = contract;
            if (contract == null || contract.State != GuildMissionContractState.ObjectiveComplete) return false;
            // Only ObjectiveComplete can be claimed; the evidence is copied into a new array.
            updated = contract.With(GuildMissionContractState.RewardClaimed, contract.Progress, "reward_claimed", CopyEvidence(contract));
            return true;
        }

        public static bool TryCancel(GuildMissionContract contract, out GuildMissionContract updated) { return TryResolve(contract, GuildMissionContractState.Cancelled, "cancelled", out updated); }
        public static bool TryResolveExternally(GuildMissionContract contract, string reason, out GuildMissionContract updated)
        {
            if (string.IsNullOrWhiteSpace(reason)) { updated = contract; return false; }
            return TryResolve(contract, GuildMissionContractState.ResolvedExternally, reason, out updated);
        }

        /// <summary>
        /// Expires only after ExpirationDay has passed. On the expiration day itself the contract
        /// can still progress, and this returns false.
        /// </summary>
        public static bool TryExpire(GuildMissionContract contract, long worldDay, out GuildMissionContract updated)
        {
            updated = contract;
            if (contract == null || !IsActive(contract.State) || worldDay <= contract.ExpirationDay) return false;
            updated = contract.With(GuildMissionContractState.Failed, contract.Progress, "expired", CopyEvidence(contract));
            return true;
        }

        /// <summary>
        /// Only Accepted or InProgress contracts can be resolved, so an ObjectiveComplete contract
        /// can only be claimed.
        /// </summary>
        private static bool TryResolve(GuildMissionContract contract, GuildMissionContractState state, string reason, out GuildMissionContract updated)
        {
            updated = contract;
            if (contract == null || !IsActive(contract.State)) return false;
            updated = contract.With(state, contract.Progress, reason, CopyEvidence(contract));
            return true;
        }

        private static bool CanProgress(GuildMissionContract contract, long worldDay) { return contract != null && IsActive(contract.State) && worldDay >= contract.AcceptedDay && worldDay <= contract.ExpirationDay; }
        private static bool IsActive(GuildMissionContractState state) { return state == GuildMissionContractState.Accepted || state == GuildMissionContractState.InProgress; }
        private static string[] CopyEvidence(GuildMissionContract contract)
        { var evidence = new string[contract.AcceptedEvidence.Count]; for (int index = 0; index < evidence.Length; index++) evidence[index] = contract.AcceptedEvidence[index]; return evidence; }
    }
}
