/*
 * Runs a server-authoritative expedition contract system over routed RPCs. Clients send commands,
 * and the server checks the world, throttles each sender and maps the sender to a player id. It
 * then applies a rule step to a clone of the stored contract and keeps the clone only when the
 * step reports Applied. After a change the server starts, orders or drops guide legs and replies
 * with views of the player's open contracts. Guide facts come back through a listener, and a
 * periodic Tick handles reports that are due and checks arrivals. A generation number per contract
 * discards facts from older guide legs. The client half keeps the latest views for the current
 * world, requests snapshots on a timer and passes replies to settlement logic. A Harmony postfix
 * registers both handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Guild.Public.Expeditions;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Guild.Expeditions.Runtime
{
    /// <summary>
    /// All state is static and is shared by the command handler, the guide callback and Tick. Each
    /// of these entry points returns early unless this peer is the server.
    /// </summary>
    internal static class ExpeditionAuthority
    {
        /// <summary>
        /// Minimum Time.time gap between two commands from one sender. For example, a command 0.15
        /// s after the previous accepted one is dropped silently, while one 0.25 s after it passes.
        /// </summary>
        private const float CommandInterval = 0.2f;
        private const float TickInterval = 2f;
        /// <summary>
        /// RealPlace compares squared distances, so the limit is 16. A point off by 3 in x and 3 in
        /// z is about 4.24 away and is rejected.
        /// </summary>
        private const float PlaceTolerance = 4f;

        /// <summary>
        /// Time of the last accepted command per sender peer id. Repository clears it when it loads
        /// another world.
        /// </summary>
        private static readonly Dictionary<long, float> LastCommand = new Dictionary<long, float>();
        /// <summary>
        /// Maps a contract id to the generation of the guide leg started for it. A key being
        /// present is what the code treats as "a guide is attached": AfterTransition, Order,
        /// OnGuideFact and Tick all branch on it.
        /// </summary>
        private static readonly Dictionary<string, int> GuideGeneration =
            new Dictionary<string, int>();
        /// <summary>
        /// Scratch list that Tick and CollectViews fill from the repository with Clear and CopyTo.
        /// </summary>
        private static readonly List<ExpeditionContract> Buffer =
            new List<ExpeditionContract>();
        /// <summary>
        /// Reused list of views that Reply serialises for each outgoing packet.
        /// </summary>
        private static readonly List<ExpeditionView> Views = new List<ExpeditionView>();
        /// <summary>
        /// Source of contract seeds and of the random roll handed to Depart.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();

        /// <summary>
        /// Cached repository, tagged with the world it was loaded for. Use the Repository property
        /// so that a world change forces a reload.
        /// </summary>
        private static ExpeditionRepository _repository;
        /// <summary>
        /// Time.time at which the next Tick pass may run.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Pre-incremented when a leg is built, so the first leg gets generation 1 and generations
        /// keep rising across contracts.
        /// </summary>
        private static int _nextGeneration;
        /// <summary>
        /// Keeps OnGuideFact from being subscribed more than once.
        /// </summary>
        private static bool _listening;

        private static bool IsServer
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer();
            }
        }

        /// <summary>
        /// World id as an invariant string, or "0" without a network instance. It is compared
        /// against the world named in packets and against the repository's WorldId.
        /// </summary>
        private static string World
        {
            get
            {
                return ZNet.instance != null
                    ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)
                    : "0";
            }
        }

        /// <summary>
        /// Network time in seconds, used for departure and report-due times. It is 0 without a
        /// network instance.
        /// </summary>
        private static double Now
        {
            get
            {
                return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            }
        }

        /// <summary>
        /// Day length passed to Depart, with 1800 seconds as the fallback when no environment
        /// manager exists.
        /// </summary>
        private static float DayLength
        {
            get
            {
                return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            }
        }

        /// <summary>
        /// Returns null on non-servers. When the world id differs from the cached repository's, it
        /// loads that world's store and clears guide generations and throttle times so nothing
        /// carries over from the old world. Code that later reads _repository directly relies on
        /// this getter having run first.
        /// </summary>
        internal static ExpeditionRepository Repository
        {
            get
            {
                if (!IsServer)
                    return null;
                if (_repository == null || _repository.WorldId != World)
                {
                    _repository = ExpeditionStore.Load(World);
                    GuideGeneration.Clear();
                    LastCommand.Clear();
                }

                return _repository;
            }
        }

        /// <summary>
        /// RPC handler for the command channel. It reads and checks the packet, throttles, resolves
        /// the player, handles the command and replies to the sender. A malformed packet, a wrong
        /// world or an invalid command is dropped with no reply.
        /// </summary>
        internal static void OnCommand(long sender, ZPackage package)
        {
            if (!IsServer || package == null)
                return;
            ExpeditionCommand command;
            try
            {
                string world;
                command = ExpeditionWire.ReadCommand(package, out world);
                if (world != World || !command.Valid())
                    return;
            }
            catch (Exception)
            {
                return;
            }

            // Snapshot commands skip the interval check but still stamp LastCommand below. So a
            // real command sent 0.1 s after a snapshot is dropped.
            float last;
            if (LastCommand.TryGetValue(sender, out last) &&
                Time.time - last < CommandInterval &&
                command.Kind != ExpeditionCommandKind.Snapshot)
            {
                return;
            }

            LastCommand[sender] = Time.time;
            // A sender whose player id cannot be resolved gets no reply at all.
            long player = PlayerOf(sender);
            // Reading Repository here also performs any world reload before Handle uses
            // _repository directly.
            if (player == 0L || Repository == null)
                return;
            ExpeditionOutcome outcome = Handle(player, command);
            Reply(sender, player, command.RequestId, outcome);
        }

        /// <summary>
        /// Snapshot, Create and GuideOrder are dispatched before any contract lookup. Every other
        /// kind needs an existing contract on which the player is a participant. A repeated request
        /// id returns the recorded outcome without reapplying the step. Steps run on a clone, so a
        /// rejected step leaves the stored contract as it was.
        /// </summary>
        private static ExpeditionOutcome Handle(long player,
            ExpeditionCommand command)
        {
            switch (command.Kind)
            {
                case ExpeditionCommandKind.Snapshot:
                    return ExpeditionOutcome.Applied;
                case ExpeditionCommandKind.Create:
                    return Create(player, command);
                // The Player field doubles as a flag here: 0 means Wait, and any other value means
                // Continue.
                case ExpeditionCommandKind.GuideOrder:
                    return Order(player, command.ContractId,
                        command.Player == 0L
                            ? ExpeditionGuideOrder.Wait
                            : ExpeditionGuideOrder.Continue);
            }

            ExpeditionContract stored = _repository.Get(command.ContractId);
            if (stored == null || !ExpeditionRules.IsParticipant(stored, player))
                return ExpeditionOutcome.NotAuthorized;
            // A client resending request "abc" after losing the reply gets the outcome stored with
            // "abc", and the contract does not change a second time.
            if (stored.LastRequestId == command.RequestId)
                return stored.LastOutcome;

            ExpeditionContract c = stored.Clone();
            string request = command.RequestId;
            int expected = command.ExpectedRevision;
            ExpeditionOutcome o;
            switch (command.Kind)
            {
                case ExpeditionCommandKind.SetMode:
                    o = ExpeditionRules.SetMode(c, request, expected, player,
                        command.Mode);
                    break;
                case ExpeditionCommandKind.AddParticipant:
                    o = ExpeditionRules.AddParticipant(c, request, expected, player,
                        command.Player);
                    break;
                case ExpeditionCommandKind.RemoveParticipant:
                    o = ExpeditionRules.RemoveParticipant(c, request, expected,
                        player, command.Player);
                    break;
                case ExpeditionCommandKind.ConfirmPayment:
                    // Only the owner may confirm payment; other participants get NotAuthorized.
                    o = player == c.OwnerPlayerId
                        ? ExpeditionRules.ConfirmPayment(c, request, expected)
                        : ExpeditionOutcome.NotAuthorized;
                    break;
                case ExpeditionCommandKind.Depart:
                    // In Accompany mode the guide provider must report Ready for this board and
                    // company, or the command returns before any rule runs.
                    if (c.Mode == ExpeditionMode.Accompany &&
                        !GuideReady(c))
                        return ExpeditionOutcome.GuideUnavailable;
                    // The season for departure comes from the calendar's current day, which is 0
                    // when no calendar service is available.
                    WorldSeason season = WorldCalendarRules.GetDate(
                        Day, 20).Season;
                    o = ExpeditionRules.Depart(c, request, expected, player,
                        Now, season, DayLength, Dice.Next());
                    break;
                case ExpeditionCommandKind.ReportDelivered:
                    o = player == c.OwnerPlayerId
                        ? ExpeditionRules.ReportDelivered(c, request, expected)
                        : ExpeditionOutcome.NotAuthorized;
                    break;
                case ExpeditionCommandKind.RequestGuide:
                    if (!GuideReady(c))
                        return ExpeditionOutcome.GuideUnavailable;
                    o = ExpeditionRules.RequestGuide(c, request, expected, player);
                    break;
                case ExpeditionCommandKind.Retreat:
                    o = ExpeditionRules.Retreat(c, request, expected, player);
                    break;
                case ExpeditionCommandKind.Finish:
                    o = ExpeditionRules.Finish(c, request, expected, player);
                    break;
                default:
                    return ExpeditionOutcome.Invalid;
            }

            // Only an Applied step is persisted and followed up; any other outcome is returned as
            // is, and the clone is discarded.
            if (o != ExpeditionOutcome.Applied)
                return o;
            // Persist before the follow-up, because AfterTransition may clone, step and store the
            // contract again.
            Store(c);
            AfterTransition(c, command.Kind);
            return o;
        }

        /// <summary>
        /// A player can hold one open contract at a time. If the blocking contract's last request
        /// id equals this one, the reply is Duplicate, so a resent Create is recognised; otherwise
        /// it is Busy. The company must not already be booked on the board, and the coordinates
        /// must match a real instance of the destination's location.
        /// </summary>
        private static ExpeditionOutcome Create(long player,
            ExpeditionCommand command)
        {
            ExpeditionContract busy = _repository.OpenFor(player);
            if (busy != null)
            {
                return busy.LastRequestId == command.RequestId
                    ? ExpeditionOutcome.Duplicate
                    : ExpeditionOutcome.Busy;
            }

            // An empty ContractId field selects the default board id "board".
            string board = command.ContractId.Length == 0
                ? "board"
                : command.ContractId;
            PRIRONOR.Guild.Missions.GuildScoutDestination destination =
                PRIRONOR.Guild.Missions.GuildScoutRules.Find(command.DestinationId);
            if (_repository.CompanyBooked(board, command.Company, string.Empty))
                return ExpeditionOutcome.Busy;
            if (!RealPlace(destination, command.X, command.Z))
                return ExpeditionOutcome.PlaceRejected;

            // The id is the owner id in hex, then "-", then tenths of network seconds in hex. For
            // example, player 255 at 12.3 s gives 0x7b for 123 tenths, so the id is "ff-7b".
            ExpeditionContract c = ExpeditionRules.Create(
                player.ToString("x", CultureInfo.InvariantCulture) + "-" +
                    ((long)(Now * 10d)).ToString("x", CultureInfo.InvariantCulture),
                World, board, player, destination, command.Company, command.Mode);
            if (c == null)
                return ExpeditionOutcome.Invalid;
            // The place and seed are set after the rule builds the contract. StartGuide later uses
            // the seed to offset the target.
            c.HasPlace = true;
            c.X = command.X;
            c.Z = command.Z;
            c.Seed = Dice.Next();
            c.LastRequestId = command.RequestId;
            c.LastOutcome = ExpeditionOutcome.Applied;
            // A Put that the repository refuses is reported as Invalid.
            if (!Store(c))
                return ExpeditionOutcome.Invalid;
            return ExpeditionOutcome.Applied;
        }

        /// <summary>
        /// Scans every location instance for one whose prefab name equals the destination's
        /// Location and which lies within PlaceTolerance on the x/z plane; height is ignored. It
        /// returns false when there is no destination or no zone system.
        /// </summary>
        private static bool RealPlace(PRIRONOR.Guild.Missions.GuildScoutDestination d,
            float x, float z)
        {
            if (d == null || ZoneSystem.instance == null)
                return false;
            foreach (ZoneSystem.LocationInstance pair in
                ZoneSystem.instance.GetLocationList())
            {
                if (pair.m_location == null ||
                    pair.m_location.m_prefabName != d.Location)
                    continue;
                float dx = pair.m_position.x - x;
                float dz = pair.m_position.z - z;
                if (dx * dx + dz * dz <= PlaceTolerance * PlaceTolerance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Saves the whole repository only when Put accepts the contract, and returns whether it
        /// did.
        /// </summary>
        private static bool Store(ExpeditionContract c)
        {
            if (!_repository.Put(c))
                return false;
            ExpeditionStore.Save(_repository);
            return true;
        }

        /// <summary>
        /// Reacts to the phase the contract has just reached. AccompaniedSearch starts a guide.
        /// Failed runs Finish as a server step, which re-enters this method with the new phase.
        /// Returning orders the guide back. Closing either orders the guide or closes at once. Any
        /// other phase needs no follow-up.
        /// </summary>
        private static void AfterTransition(ExpeditionContract c,
            ExpeditionCommandKind kind)
        {
            switch (c.Phase)
            {
                case ExpeditionPhase.AccompaniedSearch:
                    StartGuide(c);
                    break;
                case ExpeditionPhase.Failed:
                    Internal(c, ExpeditionRules.Finish);
                    break;
                case ExpeditionPhase.Returning:
                    OrderGuide(c, ExpeditionGuideOrder.Return);
                    break;
                case ExpeditionPhase.Closing:
                    if (GuideGeneration.ContainsKey(c.ContractId))
                    {
                        // The phase is already Closing in this branch, so this amounts to: Farewell
                        // after a Finish command, Return after anything else.
                        OrderGuide(c, kind == ExpeditionCommandKind.Finish &&
                            c.Phase == ExpeditionPhase.Closing
                            ? ExpeditionGuideOrder.Farewell
                            : ExpeditionGuideOrder.Return);
                    }
                    else
                    {
                        // With no guide leg attached, no BackHome fact will ever arrive, so the
                        // close is applied immediately.
                        CloseNow(c);
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies a server-originated step using request id "srv-" plus the revision, the current
        /// revision as the expected one, and the owner as actor. For example, revision 7 gives
        /// "srv-7". On success it stores the result and follows up as if a Finish command had been
        /// applied.
        /// </summary>
        private static void Internal(ExpeditionContract stored,
            Func<ExpeditionContract, string, int, long, ExpeditionOutcome> step)
        {
            ExpeditionContract c = stored.Clone();
            if (step(c, "srv-" + c.Revision.ToString(CultureInfo.InvariantCulture),
                c.Revision, c.OwnerPlayerId) != ExpeditionOutcome.Applied)
                return;
            Store(c);
            AfterTransition(c, ExpeditionCommandKind.Finish);
        }

        /// <summary>
        /// Applies the close with its own "srv-close-" request id. On success it forgets the guide
        /// generation, so later facts for the contract are ignored, and then stores the contract.
        /// No further follow-up runs.
        /// </summary>
        private static void CloseNow(ExpeditionContract stored)
        {
            ExpeditionContract c = stored.Clone();
            if (ExpeditionRules.Close(
                c, "srv-close-" + c.Revision.ToString(CultureInfo.InvariantCulture),
                c.Revision) != ExpeditionOutcome.Applied)
                return;
            GuideGeneration.Remove(c.ContractId);
            Store(c);
        }

        /// <summary>
        /// True only when a provider is registered and reports Ready for the contract's board and
        /// company; the company is passed as its int value.
        /// </summary>
        private static bool GuideReady(ExpeditionContract c)
        {
            IExpeditionGuideProvider p = PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Provider;
            return p != null && p.Availability(
                c.BoardId, (int)c.Company) == ExpeditionGuideAvailability.Ready;
        }

        /// <summary>
        /// Availability query for callers, returning Unsupported when no guide provider is
        /// registered.
        /// </summary>
        internal static ExpeditionGuideAvailability Availability(string boardId,
            PRIRONOR.Guild.Missions.GuildScoutCompany company)
        {
            IExpeditionGuideProvider p =
                PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Provider;
            return p == null
                ? ExpeditionGuideAvailability.Unsupported
                : p.Availability(boardId, (int)company);
        }

        /// <summary>
        /// Does nothing without a provider or when a leg is already recorded. The target is exact
        /// unless this is a guided visit with knowledge that is not yet Confirmed. In that case it
        /// is shifted by an offset derived from the contract seed, so repeated starts get the same
        /// point. The gathering point is the owner's position, or zero when the owner is not found.
        /// </summary>
        private static void StartGuide(ExpeditionContract c)
        {
            IExpeditionGuideProvider p = PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Provider;
            if (p == null || GuideGeneration.ContainsKey(c.ContractId))
                return;
            ListenOnce();
            PRIRONOR.Guild.Missions.GuildScoutDestination d =
                PRIRONOR.Guild.Missions.GuildScoutRules.Find(c.DestinationId);
            float x = c.X;
            float z = c.Z;
            bool exact = !c.GuidedVisit || c.Knowledge ==
                ExpeditionKnowledge.Confirmed;
            if (!exact)
                ExpeditionView.Offset(c.Seed, ref x, ref z);
            ExpeditionGuideLeg leg = new ExpeditionGuideLeg
            {
                ContractId = c.ContractId,
                Generation = ++_nextGeneration,
                BoardId = c.BoardId,
                DestinationId = c.DestinationId,
                Company = (int)c.Company,
                OwnerPlayerId = c.OwnerPlayerId,
                Participants = c.Participants.ToArray(),
                Gathering = PlayerPosition(c.OwnerPlayerId),
                Target = new Vector3(x, 0f, z),
                ExactTarget = exact,
                Boss = d != null && d.Boss
            };
            // The generation is recorded only when Start succeeds. If Start fails, Tick calls this
            // again on its next pass, which uses up another generation number.
            if (p.Start(leg))
                GuideGeneration[c.ContractId] = leg.Generation;
        }

        /// <summary>
        /// Silently does nothing without a provider or an attached leg. The recorded generation
        /// lets the provider match the order to its leg.
        /// </summary>
        private static void OrderGuide(ExpeditionContract c,
            ExpeditionGuideOrder order)
        {
            int generation;
            if (PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Provider != null &&
                GuideGeneration.TryGetValue(c.ContractId, out generation))
            {
                PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Provider.Order(
                    c.ContractId, generation, order);
            }
        }

        /// <summary>
        /// Owner-only guide order used by GuideOrder commands. It returns NotAuthorized when the
        /// contract is missing or the repository is unavailable, and GuideUnavailable when no leg
        /// is attached. The contract and its revision are not changed.
        /// </summary>
        internal static ExpeditionOutcome Order(long player, string contractId,
            ExpeditionGuideOrder order)
        {
            ExpeditionContract c = Repository?.Get(contractId);
            if (c == null || player != c.OwnerPlayerId)
                return ExpeditionOutcome.NotAuthorized;
            if (!GuideGeneration.ContainsKey(contractId))
                return ExpeditionOutcome.GuideUnavailable;
            OrderGuide(c, order);
            return ExpeditionOutcome.Applied;
        }

        private static void ListenOnce()
        {
            if (_listening)
                return;
            _listening = true;
            PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Listen(OnGuideFact);
        }

        /// <summary>
        /// Callback from the guide provider. A fact counts only if its generation equals the one
        /// recorded for the contract, so facts from an earlier leg are dropped. Each fact becomes
        /// rule steps on a clone using request id "guide-&lt;generation&gt;-&lt;revision&gt;", for
        /// example "guide-3-12". On Applied it stores the result, closes the contract if no leg
        /// remains in Closing, and pushes views.
        /// </summary>
        private static void OnGuideFact(string contractId, int generation,
            ExpeditionGuideFact fact, float participantDistance,
            float guideDistance)
        {
            if (!IsServer || Repository == null || contractId == null)
                return;
            int expected;
            if (!GuideGeneration.TryGetValue(contractId, out expected) ||
                expected != generation)
                return;
            ExpeditionContract stored = _repository.Get(contractId);
            if (stored == null)
                return;
            ExpeditionContract c = stored.Clone();
            string request = "guide-" + generation.ToString(CultureInfo.InvariantCulture) +
                "-" + c.Revision.ToString(CultureInfo.InvariantCulture);
            ExpeditionOutcome outcome = ExpeditionOutcome.WrongPhase;
            switch (fact)
            {
                case ExpeditionGuideFact.Arrived:
                    // The distances come from the provider, and the other arrival facts are
                    // asserted true.
                    outcome = ExpeditionRules.Identify(c, request, c.Revision,
                        new ExpeditionArrivalFacts
                        {
                            TargetDestinationId = c.DestinationId,
                            GuideAlive = true,
                            ParticipantEnrolled = true,
                            ParticipantDistance = participantDistance,
                            GuideDistance = guideDistance,
                            TargetVisible = true
                        });
                    break;
                case ExpeditionGuideFact.Retreated:
                    outcome = ExpeditionRules.Retreat(c, request, c.Revision,
                        c.OwnerPlayerId);
                    break;
                // From AccompaniedSearch a retreat is applied first under the suffixed request id,
                // then Finish. Only Finish's outcome decides whether the result is kept. The leg
                // is forgotten either way, so a Closing result is closed below.
                case ExpeditionGuideFact.CompanyLost:
                    if (c.Phase == ExpeditionPhase.AccompaniedSearch)
                        ExpeditionRules.Retreat(c, request + "r", c.Revision,
                            c.OwnerPlayerId);
                    outcome = ExpeditionRules.Finish(c, request, c.Revision,
                        c.OwnerPlayerId);
                    GuideGeneration.Remove(contractId);
                    break;
                // From Returning or Identified, Finish is applied first under an "f"-suffixed id,
                // then Close. The leg entry is removed before the outcome is known.
                case ExpeditionGuideFact.BackHome:
                    if (c.Phase == ExpeditionPhase.Returning ||
                        c.Phase == ExpeditionPhase.Identified)
                    {
                        ExpeditionRules.Finish(c, request + "f", c.Revision,
                            c.OwnerPlayerId);
                    }

                    GuideGeneration.Remove(contractId);
                    outcome = ExpeditionRules.Close(c, request, c.Revision);
                    break;
            }

            // When the final step is not Applied the clone is discarded, but any generation entry
            // removed above stays removed.
            if (outcome != ExpeditionOutcome.Applied)
                return;
            Store(c);
            if (c.Phase == ExpeditionPhase.Closing &&
                !GuideGeneration.ContainsKey(c.ContractId))
            {
                CloseNow(c);
            }

            PushTo(c);
        }

        /// <summary>
        /// Polled by Tick while a leg is attached in AccompaniedSearch. It needs a place and a
        /// guide position from the provider. The participant distance is the nearest horizontal
        /// distance among participants that were found. If none is found, ParticipantEnrolled is
        /// false and the distance stays float.MaxValue. ArrivalValid is checked on the stored
        /// contract before cloning.
        /// </summary>
        private static void CheckArrival(ExpeditionContract stored)
        {
            IExpeditionGuideProvider p = PRIRONOR.Guild.Public.Expeditions.ExpeditionGuides.Provider;
            int generation;
            if (p == null || !stored.HasPlace ||
                !GuideGeneration.TryGetValue(stored.ContractId, out generation))
                return;
            Vector3 target = new Vector3(stored.X, 0f, stored.Z);
            Vector3 guide;
            if (!p.TryGuidePosition(stored.ContractId, target, out guide))
                return;
            float near = float.MaxValue;
            for (int i = 0; i < stored.Participants.Count; i++)
            {
                Vector3 pos = PlayerPosition(stored.Participants[i]);
                // A zero vector means PlayerPosition did not find the player, so that participant
                // is skipped.
                if (pos != Vector3.zero)
                    near = Mathf.Min(near, Flat(pos, target));
            }
            ExpeditionArrivalFacts facts = new ExpeditionArrivalFacts
            {
                TargetDestinationId = stored.DestinationId,
                GuideAlive = true,
                ParticipantEnrolled = near < float.MaxValue,
                ParticipantDistance = near,
                GuideDistance = Flat(guide, target),
                TargetVisible = true
            };
            if (!ExpeditionRules.ArrivalValid(stored, facts))
                return;
            ExpeditionContract c = stored.Clone();
            string request = "arrive-" + generation.ToString(CultureInfo.InvariantCulture) +
                "-" + c.Revision.ToString(CultureInfo.InvariantCulture);
            if (ExpeditionRules.Identify(c, request, c.Revision, facts) !=
                ExpeditionOutcome.Applied || !Store(c))
                return;
            // The guide is told about the identification only after the new phase has been stored.
            OrderGuide(c, ExpeditionGuideOrder.Identified);
            PushTo(c);
        }

        /// <summary>
        /// Horizontal distance with y ignored. For example, (3, 50, 4) to the origin gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Runs at most once per TickInterval. A Dispatched contract whose ReturnTime has passed
        /// gets ReportDue with "srv-due-&lt;revision&gt;" and its participants are pushed views. An
        /// AccompaniedSearch contract without a leg gets one started, and one with a leg is checked
        /// for arrival.
        /// </summary>
        internal static void Tick()
        {
            if (!IsServer || Time.time < _nextTick || Repository == null)
                return;
            // The next pass is scheduled before any work, so a step that fails still waits the
            // full interval before it is retried.
            _nextTick = Time.time + TickInterval;
            Buffer.Clear();
            _repository.CopyTo(Buffer);
            for (int i = 0; i < Buffer.Count; i++)
            {
                ExpeditionContract c = Buffer[i];
                if (c.Phase == ExpeditionPhase.Dispatched && Now >= c.ReturnTime)
                {
                    ExpeditionContract n = c.Clone();
                    if (ExpeditionRules.ReportDue(
                        n, "srv-due-" + n.Revision.ToString(
                            CultureInfo.InvariantCulture),
                        n.Revision, Now) == ExpeditionOutcome.Applied && Store(n))
                    {
                        PushTo(n);
                    }
                }
                else if (c.Phase == ExpeditionPhase.AccompaniedSearch)
                {
                    if (!GuideGeneration.ContainsKey(c.ContractId))
                        StartGuide(c);
                    else
                        CheckArrival(c);
                }
            }
        }

        /// <summary>
        /// Current calendar day from the foundation plugin, or 0 when no calendar service is
        /// available.
        /// </summary>
        private static long Day
        {
            get
            {
                IWorldCalendarService calendar;
                return PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetWorldCalendar(
                    out calendar)
                    ? calendar.CurrentDate.Day
                    : 0L;
            }
        }

        /// <summary>
        /// Sends the given player's open contract views, together with the world, request id and
        /// outcome, to one peer on the views channel. It does nothing without a routed RPC
        /// instance.
        /// </summary>
        private static void Reply(long target, long player, string requestId,
            ExpeditionOutcome outcome)
        {
            if (ZRoutedRpc.instance == null)
                return;
            CollectViews(player);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                target, "MT_GuildExpedition_Views",
                ExpeditionWire.Write(World, requestId, outcome, Views));
        }

        /// <summary>
        /// Sends an update to each participant who is online. The empty request id tells the client
        /// this is not a reply to one of its own requests. Offline participants, with peer 0, are
        /// skipped.
        /// </summary>
        private static void PushTo(ExpeditionContract c)
        {
            for (int i = 0; i < c.Participants.Count; i++)
            {
                long peer = PeerOf(c.Participants[i]);
                if (peer != 0L)
                    Reply(peer, c.Participants[i], string.Empty,
                        ExpeditionOutcome.Applied);
            }
        }

        /// <summary>
        /// Collects at most 8 open contracts on which the player is a participant, in repository
        /// order; any beyond that are left out of the reply.
        /// </summary>
        private static void CollectViews(long player)
        {
            Views.Clear();
            Buffer.Clear();
            _repository.CopyTo(Buffer);
            for (int i = 0; i < Buffer.Count && Views.Count < 8; i++)
            {
                if (Buffer[i].IsOpen &&
                    ExpeditionRules.IsParticipant(Buffer[i], player))
                {
                    Views.Add(ExpeditionView.From(Buffer[i]));
                }
            }
        }

        /// <summary>
        /// Maps a session or peer id to a player id. The server's own session id stands for the
        /// local player; any other sender is resolved through the player id stored on its character
        /// ZDO. It returns 0 when the id is unknown.
        /// </summary>
        internal static long PlayerOf(long sender)
        {
            if (sender == ZDOMan.GetSessionID())
            {
                return Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetPlayerID()
                    : 0L;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_characterID.IsNone())
                return 0L;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null
                ? 0L
                : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>
        /// Inverse of PlayerOf, found by a linear scan of the peers. It returns 0 when the player
        /// is not connected.
        /// </summary>
        private static long PeerOf(long player)
        {
            if (Player.m_localPlayer != null &&
                Player.m_localPlayer.GetPlayerID() == player)
            {
                return ZDOMan.GetSessionID();
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone())
                    continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == player)
                    return peer.m_uid;
            }

            return 0L;
        }

        /// <summary>
        /// Uses the same lookup as PeerOf but returns a position. Vector3.zero means not found, and
        /// CheckArrival relies on that.
        /// </summary>
        private static Vector3 PlayerPosition(long player)
        {
            if (Player.m_localPlayer != null &&
                Player.m_localPlayer.GetPlayerID() == player)
            {
                return Player.m_localPlayer.transform.position;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone())
                    continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == player)
                    return zdo.GetPosition();
            }

            return Vector3.zero;
        }
    }

    /// <summary>
    /// Client-side mirror of the server's views. Revision increments on each accepted views packet
    /// and on a world change, so consumers can notice that something changed.
    /// </summary>
    internal static class ExpeditionClient
    {
        private const float SnapshotInterval = 10f;

        private static readonly List<ExpeditionView> CurrentViews =
            new List<ExpeditionView>();
        /// <summary>
        /// Staging list for parsing, so a rejected packet does not disturb CurrentViews.
        /// </summary>
        private static readonly List<ExpeditionView> Incoming =
            new List<ExpeditionView>();
        /// <summary>
        /// World the current views belong to; views from another world are hidden by Mine, Joined
        /// and Received.
        /// </summary>
        private static string _world;
        private static float _nextSnapshot;
        private static bool _received;

        internal static int Revision { get; private set; }

        /// <summary>
        /// Updated only for replies to this client's own requests, not for snapshots or pushes.
        /// </summary>
        internal static string LastRequest { get; private set; } = string.Empty;
        internal static ExpeditionOutcome LastOutcome { get; private set; }

        /// <summary>
        /// True only after views for the current world have arrived.
        /// </summary>
        internal static bool Received
        {
            get
            {
                return _received && _world == World;
            }
        }

        private static string World
        {
            get
            {
                return ZNet.instance != null
                    ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)
                    : "0";
            }
        }

        /// <summary>
        /// First view owned by the player, or null when the stored views belong to another world.
        /// </summary>
        internal static ExpeditionView Mine(Player player)
        {
            if (player == null || _world != World)
                return null;
            long owner = player.GetPlayerID();
            for (int i = 0; i < CurrentViews.Count; i++)
            {
                if (CurrentViews[i].OwnerPlayerId == owner)
                    return CurrentViews[i];
            }

            return null;
        }

        /// <summary>
        /// First view on which the player is a participant but not the owner.
        /// </summary>
        internal static ExpeditionView Joined(Player player)
        {
            if (player == null || _world != World)
                return null;
            long id = player.GetPlayerID();
            for (int i = 0; i < CurrentViews.Count; i++)
            {
                if (CurrentViews[i].OwnerPlayerId != id &&
                    CurrentViews[i].Participants.Contains(id))
                    return CurrentViews[i];
            }

            return null;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits, and the first 16 are kept as the request id.
        /// </summary>
        internal static string NewRequestId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>
        /// Fills in a request id if none is set and sends the command to the server. It returns
        /// that id, which callers can match against LastRequest, or an empty string when nothing
        /// was sent.
        /// </summary>
        internal static string Send(ExpeditionCommand command)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null ||
                command == null)
                return string.Empty;
            if (string.IsNullOrEmpty(command.RequestId))
                command.RequestId = NewRequestId();
            // On a host, the server id is the local session id, so the command is routed to the
            // local OnCommand.
            long server = ServerId();
            if (server == 0L)
                return string.Empty;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                server, "MT_GuildExpedition_Command",
                ExpeditionWire.Write(World, command));
            return command.RequestId;
        }

        /// <summary>
        /// Builds a command for an existing contract, carrying the view's revision as the expected
        /// revision.
        /// </summary>
        internal static string Send(ExpeditionCommandKind kind,
            ExpeditionView view, string requestId = null)
        {
            if (view == null)
                return string.Empty;
            return Send(new ExpeditionCommand
            {
                Kind = kind,
                ContractId = view.ContractId,
                ExpectedRevision = view.Revision,
                RequestId = requestId
            });
        }

        /// <summary>
        /// Sends at most one snapshot per SnapshotInterval unless now is true. The fixed id
        /// "snapshot" tells OnViews not to treat the reply as an answer to a user request.
        /// </summary>
        internal static void RequestSnapshot(bool now)
        {
            if (!now && Time.time < _nextSnapshot)
                return;
            _nextSnapshot = Time.time + SnapshotInterval;
            Send(new ExpeditionCommand
            {
                Kind = ExpeditionCommandKind.Snapshot,
                RequestId = "snapshot"
            });
        }

        /// <summary>
        /// On a world change it drops old views, marks them as not received and bumps Revision. It
        /// then asks for a snapshot on the timer and lets settlement act on the current views.
        /// </summary>
        internal static void Tick(Player player, long today)
        {
            if (player == null || ZNet.instance == null)
                return;
            if (_world != World)
            {
                _world = World;
                CurrentViews.Clear();
                _received = false;
                Revision++;
            }

            RequestSnapshot(false);
            ExpeditionSettlement.Tick(player, today, CurrentViews);
        }

        /// <summary>
        /// Accepts packets only from the server peer and only for the current world. The views
        /// replace CurrentViews wholesale. A read failure is logged and leaves CurrentViews
        /// untouched, because parsing fills Incoming first.
        /// </summary>
        private static void OnViews(long sender, ZPackage package)
        {
            if (ZNet.instance == null || package == null ||
                sender != ServerId())
                return;
            Incoming.Clear();
            try
            {
                string world;
                string request;
                ExpeditionOutcome outcome;
                if (!ExpeditionWire.ReadViews(package, out world, out request,
                    out outcome, Incoming) || world != World)
                {
                    return;
                }

                _world = world;
                CurrentViews.Clear();
                CurrentViews.AddRange(Incoming);
                _received = true;
                // Push updates carry an empty id and snapshots carry "snapshot", so only direct
                // replies reach settlement.
                if (!string.IsNullOrEmpty(request) && request != "snapshot")
                {
                    LastRequest = request;
                    LastOutcome = outcome;
                    ExpeditionSettlement.OnReply(request, outcome);
                }

                Revision++;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[PRIRONOR.Guild] Expedition snapshot rejected: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Returns 0 on a client with no server peer, and Send treats that as not sent.
        /// </summary>
        private static long ServerId()
        {
            if (!ZNet.instance.IsServer())
            {
                return ZNet.instance.GetServerPeer() != null
                    ? ZNet.instance.GetServerPeer().m_uid
                    : 0L;
            }

            return ZDOMan.GetSessionID();
        }

        /// <summary>
        /// Registers both channels on every peer. The command handler itself ignores packets on
        /// non-servers. It does nothing when no routed RPC instance exists yet.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null)
                return;
            ZRoutedRpc.instance.Register<ZPackage>(
                "MT_GuildExpedition_Command", ExpeditionAuthority.OnCommand);
            ZRoutedRpc.instance.Register<ZPackage>(
                "MT_GuildExpedition_Views", OnViews);
        }
    }

    /// <summary>
    /// Registers the RPC handlers after the network object's Awake, each time it runs.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ExpeditionRpcPatch
    {
        private static void Postfix()
        {
            ExpeditionClient.Register();
        }
    }
}
