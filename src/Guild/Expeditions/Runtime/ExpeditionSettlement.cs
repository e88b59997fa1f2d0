/*
 * Books, pays for, departs and reports expeditions for the local player by sending commands to the
 * expedition authority and reacting to its replies. Hire checks every local precondition, then
 * sends a Create command and remembers its request id; when OnReply sees that request applied, it
 * queues a one-shot payment token. Tick runs every three seconds over the player's own views: Pay
 * spends the token on a fresh Preparing contract and resends ConfirmPayment until the view shows
 * Paid, Gathering dispatches are sent off, and finished reports go through Deliver. Cancel and
 * OnReply together turn an applied Finish on a paid early contract into a refund letter.
 * Per-contract markers in the player's custom data keep payment ids and delivered letters across
 * sessions.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Mail;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Runtime;
using PRIRONOR.Guild.World;
using UnityEngine;

namespace PRIRONOR.Guild.Expeditions.Runtime
{
    /// Turns expedition contracts into one local fee, one report and exactly one
    /// intelligence grant. Duplicate polling and a dropped final report cannot charge
    /// or reveal the same destination twice.
    internal static class ExpeditionSettlement
    {
        private const string PayKey = "mt_exp_pay.";
        private const string LetterKey = "mt_exp_letter.";
        private const float StepInterval = 3f;
        /// <summary>
        /// Earliest Time.time at which Tick may do work again.
        /// </summary>
        private static float _nextStep;
        /// <summary>
        /// Holds at most the single literal "next" key, so several applied Create replies before
        /// the next Tick still yield only one payment.
        /// </summary>
        private static readonly HashSet<string> PayAfterCreate = new HashSet<string>();
        /// <summary>
        /// Maps a Finish request id to the contract it cancels, so only the reply to that exact
        /// request can trigger a refund.
        /// </summary>
        private static readonly Dictionary<string, string> CancelRefund = new Dictionary<string, string>();
        private static string _hireRequest = string.Empty;
        internal static string Feedback { get; private set; } = string.Empty;
        private static readonly Dictionary<string, int> _pendingRefund = new Dictionary<string, int>();

        internal static bool Hire(Player p, GuildScoutDestination d, GuildScoutCompany c, ExpeditionMode mode, string boardId, long today, out string message)
        {
            message = string.Empty;
            // Refuses silently for a non-local or dead player, and for a destination that is not
            // the exact instance GuildScoutRules registers under its id.
            if (p == null || p != Player.m_localPlayer || p.IsDead() || d == null || GuildScoutRules.Find(d.Id) != d)
                return false;
            if (!GuildServiceAccess.IsRegistered(p))
            {
                message = Tr.Get("guild_enrollment_visit_board");
                return false;
            }
            int tokens; bool postHonor;
            List<GuildMissionContract> jobs;
            // A failed load of the saved contract data is reported the same way as a rank that is
            // too low.
            if (!GuildMissionContractPersistence.TryLoad(p.m_customData, out jobs, out tokens, out postHonor) ||
                !GuildScoutRules.CompanyAllowed(c, GuildAscent.Rank(p, tokens, postHonor)))
            {
                message = Tr.Get("guild_rank_too_low");
                return false;
            }
            if (GuildScoutService.Current(p) != null || ExpeditionClient.Mine(p) != null)
            {
                message = Tr.Get("guild_scout_busy");
                return false;
            }
            if (GuildScoutRules.Resting(GuildScoutService.LastReturnDay(p), today))
            {
                message = Tr.Get("guild_scout_resting");
                return false;
            }
            int cost = GuildScoutRules.Cost(d, c);
            if (!HasCoins(p, cost))
            {
                message = string.Format(CultureInfo.InvariantCulture, Tr.Get("guild_scout_no_gold"), cost);
                return false;
            }
            // The location list may not be ready right after Request, in which case the player
            // sees the asking message and has to try again.
            GuildScoutLocations.Request();
            if (!GuildScoutLocations.Ready)
            {
                message = Tr.Get("guild_scout_asking");
                return false;
            }
            Vector3 pin;
            if (!GuildScoutLocations.Choose(d, p.transform.position, out pin))
            {
                message = Tr.Get("guild_scout_all_known");
                return false;
            }
            // The id is kept before sending: on a host the reply comes back inside Send.
            string sent = ExpeditionClient.Send(new ExpeditionCommand { Kind = ExpeditionCommandKind.Create, RequestId = _hireRequest = ExpeditionClient.NewRequestId(),
                ContractId = boardId ?? string.Empty, DestinationId = d.Id, Company = c, Mode = mode, X = pin.x, Z = pin.z });
            // An empty id means nothing was sent, so the pending id is cleared and no stray reply
            // can match it.
            if (sent.Length == 0) _hireRequest = string.Empty;
            message = Tr.Get("guild_expedition_booking");
            return sent.Length > 0;
        }

        internal static void OnReply(string request, ExpeditionOutcome outcome)
        {
            if (request == _hireRequest)
            {
                // Refusals of the hire are shown here and return early, so they never reach the
                // generic feedback below.
                _hireRequest = string.Empty;
                if (outcome == ExpeditionOutcome.Applied) PayAfterCreate.Add("next");
                else Feedback = ExpeditionText.Outcome(outcome);
                return;
            }
            string id;
            if (CancelRefund.TryGetValue(request, out id))
            {
                CancelRefund.Remove(request);
                int amount;
                // The refund letter is mailed only when the authority applied the Finish and
                // Cancel recorded a pending amount for that contract.
                if (outcome == ExpeditionOutcome.Applied && _pendingRefund.TryGetValue(id, out amount))
                {
                    _pendingRefund.Remove(id);
                    var local = Player.m_localPlayer;
                    if (local != null && amount > 0) GuildMailService.SendLetter(local, GuildMailRules.MailType.ExpeditionLost, amount, string.Empty, string.Empty);
                }
            }
            // Applied and Duplicate count as success, so a resent command that was already
            // recorded shows no error.
            if (outcome != ExpeditionOutcome.Applied && outcome != ExpeditionOutcome.Duplicate)
                Feedback = ExpeditionText.Outcome(outcome);
        }

        internal static void Cancel(ExpeditionView view)
        {
            if (view == null) return;
            // Cancellation is checked by the authority.
            var request = ExpeditionClient.Send(ExpeditionCommandKind.Finish, view, null);
            if (request.Length == 0) return;
            // A refund is due only for a paid contract still Preparing or Gathering and not a
            // guided visit.
            bool noRefund = (view.Phase != ExpeditionPhase.Preparing && view.Phase != ExpeditionPhase.Gathering) || view.GuidedVisit;
            if (view.Paid && !noRefund)
            {
                CancelRefund[request] = view.ContractId;
                _pendingRefund[view.ContractId] = view.Cost;
            }
        }

        internal static void Tick(Player p, long today, List<ExpeditionView> views)
        {
            // Throttles all payment, departure and report traffic to one pass per StepInterval
            // seconds.
            if (p == null || p != Player.m_localPlayer || p.m_customData == null || Time.time < _nextStep) return;
            _nextStep = Time.time + StepInterval;
            long id = p.GetPlayerID();
            for (int i = 0; i < views.Count; i++)
            {
                var v = views[i];
                // Only the player's own contracts are paid, departed or reported here.
                if (v.OwnerPlayerId != id) continue;
                Pay(p, v);
                // The depart request id contains the revision, so resends for one revision reuse
                // the same id while a new revision gets a new one.
                if (v.Phase == ExpeditionPhase.Gathering
                    && v.Mode == ExpeditionMode.Dispatch && !v.GuidedVisit)
                    ExpeditionClient.Send(ExpeditionCommandKind.Depart, v,
                        "dep-" + Key(v));
                else if (v.Phase == ExpeditionPhase.ReportPending)
                    Deliver(p, v, today);
            }
        }

        private static void Pay(Player p, ExpeditionView v)
        {
            var payKey = PayKey + v.ContractId;
            string id;
            p.m_customData.TryGetValue(payKey, out id);
            if (v.Paid)
            {
                // Once the authority shows the contract as paid, the stored request id is no
                // longer needed and is dropped.
                if (id != null) p.m_customData.Remove(payKey);
                return;
            }
            if (v.Phase != ExpeditionPhase.Preparing) return;
            // Fresh book: pay exactly once right after the authority confirms it.
            if (id == null)
            {
                // Without a token from an applied Create reply nothing is charged, so a Preparing
                // contract seen without a stored id is never paid from here.
                if (!PayAfterCreate.Remove("next")) return;
                if (!GuildScoutService.TryPay(p, v.Cost))
                {
                    Feedback = string.Format(CultureInfo.InvariantCulture,
                        Tr.Get("guild_scout_no_gold"), v.Cost);
                    // The client already blocks this, yet finishing expires the unpaid
                    // card as a second line of defence.
                    ExpeditionClient.Send(ExpeditionCommandKind.Finish, v, null);
                    return;
                }
                // The id depends only on the contract, so every resend and every later session
                // uses the same request id.
                id = "pay-" + v.ContractId;
                // Stored before sending, so a lost packet or a relog still resends this id rather
                // than charging coins again.
                p.m_customData[payKey] = id;
                Feedback = Tr.Get("guild_expedition_paid");
            }
            // Reuse the exact request after an unacknowledged packet, so the server's
            // fee ledger (not luck) is what prevents a second charge.
            ExpeditionClient.Send(new ExpeditionCommand { Kind = ExpeditionCommandKind.ConfirmPayment,
                ContractId = v.ContractId, ExpectedRevision = v.Revision, RequestId = id });
        }

        private static void Deliver(Player p, ExpeditionView v, long today)
        {
            var key = LetterKey + v.ContractId;
            // The letter marker makes the mail, return day and map pin happen once, while the
            // acknowledgement below repeats each step.
            if (!p.m_customData.ContainsKey(key))
            {
                // Any result other than Success or Partial is mailed as a failure.
                var type = v.Result == GuildScoutResult.Success ? GuildMailRules.MailType.ExpeditionSuccess
                    : v.Result == GuildScoutResult.Partial ? GuildMailRules.MailType.ExpeditionPartial
                    : GuildMailRules.MailType.ExpeditionFailure;
                // Only a plain Failure carries a refund; Partial, Success and any other result
                // mail with zero.
                int refund = v.Result == GuildScoutResult.Failure
                    ? GuildScoutRules.RefundOnFailure(v.Cost, v.Company) : 0;
                // If the letter cannot be sent, nothing is marked, so the next step tries the
                // whole delivery again.
                if (!GuildMailService.SendLetter(p, type, refund,
                        GuildScoutService.Name(v.DestinationId), GuildScoutService.CompanyName(v.Company))) return;
                p.m_customData[key] = "1";
                GuildScoutService.MarkReturned(p, today);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    Tr.Get("guild_scout_back"));
                Pin(v);
            }
            // Acknowledgement is retried every step until the authority confirms that
            // exactly this report and grant have been recorded.
            ExpeditionClient.Send(new ExpeditionCommand { Kind = ExpeditionCommandKind.ReportDelivered,
                ContractId = v.ContractId, ExpectedRevision = v.Revision, RequestId = "rep-" + v.ContractId });
        }

        internal static void Pin(ExpeditionView v)
        {
            if (v == null || !v.HasPin || Minimap.instance == null) return;
            var d = GuildScoutRules.Find(v.DestinationId);
            if (d == null) return;
            var pin = new Vector3(v.PinX, 0f, v.PinZ);
            // A pin counts as uncertain for area-only knowledge, or for a partial result that was
            // not confirmed; such pins are not remembered and show a question mark.
            bool uncertain = v.Knowledge == ExpeditionKnowledge.Area || (v.Result == GuildScoutResult.Partial && v.Knowledge != ExpeditionKnowledge.Confirmed);
            if (!uncertain) GuildScoutLocations.Remember(pin);
            Minimap.instance.DiscoverLocation(pin, Minimap.PinType.Boss,
                GuildScoutService.Name(d.Id) + (uncertain ? " (?)" : ""), false);
        }

        private static string Key(ExpeditionView v)
        {
            // For example, contract "abc" at revision 4 gives "abc-4".
            return v.ContractId + "-" + v.Revision.ToString(CultureInfo.InvariantCulture);
        }

        private static bool HasCoins(Player p, int cost)
        {
            var inv = p.GetInventory();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Returns false when the inventory or the Coins prefab is unavailable, and compares by
            // the item's shared name.
            return inv != null && drop != null && inv.CountItems(drop.m_itemData.m_shared.m_name) >= cost;
        }
    }
}
