/*
 * Drives an expedition contract through its phases and checks each request against it. Each change
 * first passes Guard, which rejects a bad request id, a repeat of the last request, a stale
 * revision and a closed contract. Each change then ends in Commit, which raises the revision and
 * records the request, while a rejected call leaves the contract unchanged. Payment moves
 * Preparing to Gathering. Depart either sends a party whose report comes due and is delivered, or
 * starts an accompanied search ending in identification or retreat. Finish and then Close end a
 * contract.
 */
using System;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.Expeditions
{
    public static class ExpeditionRules
    {
        /// <summary>
        /// This one limit covers contract, world, board and request ids.
        /// </summary>
        public const int MaximumIdLength = 64;
        /// Радиус опознания цели: босса и места.
        public const float BossIdentifyRadius = 20f;
        public const float PlaceIdentifyRadius = 15f;

        /// Создать договор. Null — недопустимый идентификатор, владелец, направление, отряд или режим.
        public static ExpeditionContract Create(string contractId, string worldId, string boardId, long ownerPlayerId,
            GuildScoutDestination destination, GuildScoutCompany company, ExpeditionMode mode)
        {
            // The board id may be empty but not null or longer than 64 characters. The destination
            // must be exactly what GuildScoutRules.Find returns for its own id.
            if (!ValidId(contractId) || !ValidId(worldId) || boardId == null || boardId.Length > MaximumIdLength
                || ownerPlayerId == 0L || destination == null || GuildScoutRules.Find(destination.Id) != destination
                || !Enum.IsDefined(typeof(GuildScoutCompany), company)
                || !Enum.IsDefined(typeof(ExpeditionMode), mode)) return null;
            ExpeditionContract c = new ExpeditionContract();
            c.ContractId = contractId; c.WorldId = worldId; c.BoardId = boardId; c.OwnerPlayerId = ownerPlayerId;
            c.DestinationId = destination.Id; c.Company = company; c.Mode = mode;
            c.Phase = ExpeditionPhase.Preparing;
            // Revision 1 is the lowest expected revision that ExpeditionCommand.Valid accepts.
            c.Revision = 1;
            c.Cost = GuildScoutRules.Cost(destination, company);
            // The owner is the first participant and counts toward the limit of six, and
            // RemoveParticipant never takes them off.
            c.Participants.Add(ownerPlayerId);
            return c;
        }

        /// <summary>
        /// Request ids use this check too, so Guard refuses a request with a malformed id before
        /// any other test.
        /// </summary>
        public static bool ValidId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length <= MaximumIdLength
                && id.IndexOf(':') < 0 && id.IndexOf('|') < 0 && id.IndexOf('\n') < 0;
        }

        public static bool IsParticipant(ExpeditionContract c, long player) { return c != null && player != 0L && c.Participants.Contains(player); }
        /// Отбыт ли договор: после отсылки изменять состав и режим нельзя.
        public static bool Departed(ExpeditionContract c) { return c != null && c.Phase != ExpeditionPhase.Preparing && c.Phase != ExpeditionPhase.Gathering; }

        public static ExpeditionOutcome SetMode(ExpeditionContract c, string requestId, int expectedRevision, long actor, ExpeditionMode mode)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (actor != c.OwnerPlayerId) return ExpeditionOutcome.NotAuthorized;
            if (!Enum.IsDefined(typeof(ExpeditionMode), mode)) return ExpeditionOutcome.Invalid;
            // A guided visit keeps the Accompany mode that RequestGuide set, even before it
            // departs.
            if (Departed(c) || c.GuidedVisit) return ExpeditionOutcome.WrongPhase;
            c.Mode = mode; return Commit(c, requestId);
        }

        public static ExpeditionOutcome AddParticipant(ExpeditionContract c, string requestId, int expectedRevision, long actor, long player)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (actor != c.OwnerPlayerId) return ExpeditionOutcome.NotAuthorized;
            // This is checked before the phase, so a repeated or over-limit add returns Invalid
            // even after departure.
            if (player == 0L || c.Participants.Contains(player)
                || c.Participants.Count >= ExpeditionContract.MaximumParticipants) return ExpeditionOutcome.Invalid;
            if (Departed(c)) return ExpeditionOutcome.WrongPhase;
            c.Participants.Add(player); return Commit(c, requestId);
        }

        /// Владелец удаляет кого угодно; участник снимает только себя.
        public static ExpeditionOutcome RemoveParticipant(ExpeditionContract c, string requestId, int expectedRevision, long actor, long player)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            // Example with owner 10: owner 10 removing 20 passes, 20 removing 20 passes, and 30
            // removing 20 is NotAuthorized. Apart from Guard's closed check, no phase condition
            // applies.
            if (actor != c.OwnerPlayerId && actor != player) return ExpeditionOutcome.NotAuthorized;
            // The owner cannot be removed, even by themselves, and a player who is not listed
            // gives Invalid.
            if (player == c.OwnerPlayerId || !c.Participants.Remove(player)) return ExpeditionOutcome.Invalid;
            return Commit(c, requestId);
        }

        /// <summary>
        /// No actor is taken or checked. Only a Preparing contract can be paid, so payment happens
        /// once.
        /// </summary>
        public static ExpeditionOutcome ConfirmPayment(ExpeditionContract c, string requestId, int expectedRevision)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (c.Phase != ExpeditionPhase.Preparing) return ExpeditionOutcome.WrongPhase;
            c.Paid = true; c.Phase = ExpeditionPhase.Gathering; return Commit(c, requestId);
        }

        public static ExpeditionOutcome Depart(ExpeditionContract c, string requestId, int expectedRevision,
            long actor, double now, WorldSeason season, float dayLength, int seed)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (actor != c.OwnerPlayerId) return ExpeditionOutcome.NotAuthorized;
            if (c.Phase != ExpeditionPhase.Gathering) return ExpeditionOutcome.WrongPhase;
            if (!c.Paid) return ExpeditionOutcome.NotPaid;
            // A NaN clock fails Finite, a NaN day length fails the positive test, and an infinite
            // day length is refused separately.
            if (!Finite(now) || !(dayLength > 0f) || float.IsInfinity(dayLength)) return ExpeditionOutcome.Invalid;
            GuildScoutDestination dest = GuildScoutRules.Find(c.DestinationId);
            if (dest == null) return ExpeditionOutcome.Invalid;
            c.DepartTime = now;
            // A guided visit always searches in company, whatever Mode says.
            if (c.Mode == ExpeditionMode.Dispatch && !c.GuidedVisit)
            {
                // Отряд уходит сам: бросок делается сейчас, отчёт придёт к сроку возвращения.
                c.Seed = seed;
                c.SimulatedResult = GuildScoutRules.Decide(dest, c.Company, season, seed);
                // Example: now 1000, a travel time of 2 days and dayLength 1800 give ReturnTime
                // 4600.
                c.ReturnTime = now + GuildScoutRules.Days(dest, c.Company, season) * dayLength;
                c.Phase = ExpeditionPhase.Dispatched;
            }
            else
            {
                // Сопровождение: цель опознаётся при проверенном подходе.
                c.Phase = ExpeditionPhase.AccompaniedSearch;
            }
            return Commit(c, requestId);
        }

        /// Отчёт становится готовым по истечении срока возвращения.
        public static ExpeditionOutcome ReportDue(ExpeditionContract c, string requestId, int expectedRevision, double now)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (c.Phase != ExpeditionPhase.Dispatched) return ExpeditionOutcome.WrongPhase;
            // A NaN clock reads as NotDue rather than Invalid. With ReturnTime 4600, now 4599.5 is
            // NotDue and now 4600 makes the report pending.
            if (!Finite(now) || now < c.ReturnTime) return ExpeditionOutcome.NotDue;
            c.Phase = ExpeditionPhase.ReportPending;
            return Commit(c, requestId);
        }

        /// Выдача отчёта; повтор того же запроса отклоняется как дубликат.
        public static ExpeditionOutcome ReportDelivered(ExpeditionContract c, string requestId, int expectedRevision)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (c.Phase != ExpeditionPhase.ReportPending) return ExpeditionOutcome.WrongPhase;
            // This flag is what lets ExpeditionView show the real result and lets Refund consider
            // a failure refund.
            c.ReportIssued = true;
            // Failure clears all knowledge and fails the contract, which frees its company.
            // Success gives Confirmed and any other result gives Area, and both let the owner
            // request a guide.
            if (c.SimulatedResult == GuildScoutResult.Failure)
            { c.Knowledge = ExpeditionKnowledge.None; c.Phase = ExpeditionPhase.Failed; }
            else
            { c.Knowledge = c.SimulatedResult == GuildScoutResult.Success ? ExpeditionKnowledge.Confirmed : ExpeditionKnowledge.Area; c.Phase = ExpeditionPhase.GuideAvailable; }
            return Commit(c, requestId);
        }

        /// «Помочь искать» после отчёта: проводник ведёт к месту, о котором уже есть сведения.
        public static ExpeditionOutcome RequestGuide(ExpeditionContract c, string requestId, int expectedRevision, long actor)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (actor != c.OwnerPlayerId) return ExpeditionOutcome.NotAuthorized;
            if (c.Phase != ExpeditionPhase.GuideAvailable) return ExpeditionOutcome.WrongPhase;
            if (c.Knowledge == ExpeditionKnowledge.None) return ExpeditionOutcome.NoGuideInformation;
            // Going back to Gathering lets Depart run again. Paid is still set from the first
            // payment, and GuidedVisit sends the party into an accompanied search.
            c.GuidedVisit = true; c.Mode = ExpeditionMode.Accompany; c.Phase = ExpeditionPhase.Gathering; return Commit(c, requestId);
        }

        /// Опознание цели только при проверенном подходе участника и проводника.
        public static ExpeditionOutcome Identify(ExpeditionContract c, string requestId, int expectedRevision, ExpeditionArrivalFacts facts)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (c.Phase != ExpeditionPhase.AccompaniedSearch) return ExpeditionOutcome.WrongPhase;
            if (!ArrivalValid(c, facts)) return ExpeditionOutcome.ArrivalRejected;
            // Identification raises even Area knowledge to Confirmed, so the view then shows the
            // exact point.
            c.Knowledge = ExpeditionKnowledge.Confirmed;
            c.Phase = ExpeditionPhase.Identified;
            return Commit(c, requestId);
        }

        /// Подход подтверждён только всеми возвращёнными фактами строгого состояния игры.
        public static bool ArrivalValid(ExpeditionContract c, ExpeditionArrivalFacts f)
        {
            GuildScoutDestination dest = c != null ? GuildScoutRules.Find(c.DestinationId) : null;
            // The target must be this contract's destination and every flag must hold. A null
            // contract or an unknown destination fails.
            if (dest == null || f.TargetDestinationId != dest.Id || !f.GuideAlive || !f.ParticipantEnrolled || !f.TargetVisible) return false;
            // Example: for a boss, a participant at 19.5 and a guide at 20.0 pass, while a guide
            // at 20.1 is rejected.
            float r = dest.Boss ? BossIdentifyRadius : PlaceIdentifyRadius;
            return InRange(f.ParticipantDistance, r) && InRange(f.GuideDistance, r);
        }

        public static ExpeditionOutcome Retreat(ExpeditionContract c, string requestId, int expectedRevision, long actor)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (actor != c.OwnerPlayerId) return ExpeditionOutcome.NotAuthorized;
            if (c.Phase != ExpeditionPhase.AccompaniedSearch) return ExpeditionOutcome.WrongPhase;
            // Retreat keeps whatever knowledge the contract had, and Finish can then close it.
            c.Phase = ExpeditionPhase.Returning; return Commit(c, requestId);
        }

        public static ExpeditionOutcome Finish(ExpeditionContract c, string requestId, int expectedRevision, long actor)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            if (actor != c.OwnerPlayerId) return ExpeditionOutcome.NotAuthorized;
            // Dispatched, ReportPending, AccompaniedSearch and Closing cannot be finished. A
            // running search must retreat first, and a dispatched party's report must be delivered
            // first.
            switch (c.Phase)
            {
                case ExpeditionPhase.Preparing: case ExpeditionPhase.Gathering: case ExpeditionPhase.Identified:
                case ExpeditionPhase.Returning: case ExpeditionPhase.GuideAvailable: case ExpeditionPhase.Failed:
                    c.Phase = ExpeditionPhase.Closing; return Commit(c, requestId);
                default: return ExpeditionOutcome.WrongPhase;
            }
        }

        public static ExpeditionOutcome Close(ExpeditionContract c, string requestId, int expectedRevision)
        {
            ExpeditionOutcome guard = Guard(c, requestId, expectedRevision);
            if (guard != ExpeditionOutcome.Applied) return guard;
            // Close needs Finish first, so ending a contract takes two applied requests, each
            // raising the revision.
            if (c.Phase != ExpeditionPhase.Closing) return ExpeditionOutcome.WrongPhase;
            c.Phase = ExpeditionPhase.Closed; return Commit(c, requestId);
        }

        /// Сведения, доступные проводнику; у проваленного договора — никаких.
        public static ExpeditionKnowledge GuideReach(ExpeditionContract c)
        {
            // A null contract also gives None.
            return c != null && c.Phase != ExpeditionPhase.Failed ? c.Knowledge : ExpeditionKnowledge.None;
        }

        /// Полный возврат до отбытия; после отчёта о провале — возврат по правилам отряда.
        public static int Refund(ExpeditionContract c)
        {
            if (c == null || !c.Paid) return 0;
            // Example: a paid contract with Cost 100 that has not departed gives 100.
            if (!c.ReportIssued && c.DepartTime <= 0d) return c.Cost;
            // After departure, only a delivered Failure report refunds, by the company's rule. A
            // pending report or a non-failed result gives 0.
            if (c.SimulatedResult != GuildScoutResult.Failure || !c.ReportIssued) return 0;
            return GuildScoutRules.RefundOnFailure(c.Cost, c.Company);
        }

        private static ExpeditionOutcome Guard(ExpeditionContract c, string requestId, int expectedRevision)
        {
            // Order matters here: Commit has already raised the revision for the last request, so
            // checking duplicates first makes a retry report Duplicate instead of StaleRevision.
            if (c == null || !ValidId(requestId)) return ExpeditionOutcome.Invalid;
            if (requestId == c.LastRequestId) return ExpeditionOutcome.Duplicate;
            if (expectedRevision != c.Revision) return ExpeditionOutcome.StaleRevision;
            // A closed contract takes no further change, whatever request arrives.
            if (c.Phase == ExpeditionPhase.Closed) return ExpeditionOutcome.WrongPhase;
            return ExpeditionOutcome.Applied;
        }

        private static ExpeditionOutcome Commit(ExpeditionContract c, string requestId)
        {
            // After creation, this is the only place among these rules that raises Revision and
            // sets LastRequestId.
            c.Revision = c.Revision + 1; c.LastRequestId = requestId; c.LastOutcome = ExpeditionOutcome.Applied;
            return ExpeditionOutcome.Applied;
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        /// <summary>
        /// Zero and the radius itself count as in range, while negative, NaN and infinite distances
        /// do not.
        /// </summary>
        private static bool InRange(float v, float radius) { return !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f && v <= radius; }
    }
}
