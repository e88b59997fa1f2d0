/*
 * Turns player orders into companion orders and keeps the saved party list in step with them.
 * Issue checks that the caller is the living local player and may command the companion. It then
 * updates roster membership for the order, forwards the order with the companion's party id, and
 * returns a localized line. RegroupAll passes every loaded companion this player leads through
 * Issue, then sends the members that are not loaded to CompanionRetreat.SummonFar.
 */
using System;

namespace PRIRONOR.Companions.Orders
{
    /// <summary>Issues orders to single companions and regroups the whole party.</summary>
    internal static class CompanionCommands
    {
        /// <summary>Everyone in the party is brought back to the leader, wherever he concretely is.</summary>
        internal static int RegroupAll(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead()) return 0;
            long leader = player.GetPlayerID();
            int reached = 0;
            var loaded = Party.PartyRoster.Instance.Loaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                var companion = loaded[i];
                if (companion == null || companion.Body == null || companion.Body.IsDead()) continue;
                // Only companions this player already leads are regrouped; unowned ones are
                // skipped, not claimed.
                if (companion.LeaderId != leader) continue;
                if (companion.Following)
                {
                    string _;
                    if (Issue(companion, player, CompanionOrder.Regroup, out _)) reached++;
                }
                else if (Issue(companion, player, CompanionOrder.Follow, out _))
                {
                    // A companion that was not following first gets Follow, which joins him to the
                    // party. Regroup is then requested directly, because Issue refuses Regroup
                    // unless Following is already true.
                    companion.RequestOrder(leader, CompanionOrder.Regroup, companion.Id);
                    reached++;
                }
            }
            var absent = new System.Collections.Generic.List<long>();
            // Absent fills the list with party ids that match no loaded, living companion under
            // this leader.
            Party.PartyRoster.Instance.Absent(player, absent);
            if (absent.Count > 0)
            {
                Party.CompanionRetreat.SummonFar(leader, absent);
                reached += absent.Count;
            }
            // The count is accepted orders plus every absent id. For example, two loaded followers
            // and one absent member give 3.
            return reached;
        }

        /// <summary>
        /// Validates the local player's authority, updates party membership at the right time, and returns a user-safe
        /// message.
        /// </summary>
        internal static bool Issue(Runtime.CompanionNpc companion, Player player, CompanionOrder order, out string message)
        {
            // A missing, dead or non-local actor is refused with a null message; only ownership
            // and a full party produce text.
            message = null;
            if (companion == null || player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
                companion.Body == null || companion.Body.IsDead()) return false;
            if (!companion.CanBeCommandedBy(player))
            {
                message = Localization.Tr.Get("companion_not_yours", companion.Body.GetHoverName());
                return false;
            }
            if (order == CompanionOrder.Explore && (!companion.IsAdventurer ||
                companion.Role != Backpack.AdventurerRole.Explorer || companion.LeaderId != player.GetPlayerID()))
                return false;
            long id = companion.Id;
            // A companion without an id gets one here, before the roster is touched, because Join
            // refuses id 0. The same id is sent with RequestOrder below.
            if (id == 0L) id = Party.PartyRules.NewId(UnityEngine.Random.Range(1, int.MaxValue), DateTime.UtcNow.Ticks);
            switch (order)
            {
                case CompanionOrder.Follow:
                case CompanionOrder.Explore:
                    if (!Party.PartyRoster.Instance.Join(player, id))
                    {
                        message = Localization.Tr.Get("party_full", Party.PartyRules.MaxSize);
                        return false;
                    }
                    break;
                case CompanionOrder.Guard:
                case CompanionOrder.Rest:
                case CompanionOrder.Dismiss:
                    // Stationary and dismissal orders take him out of the saved party, so
                    // RegroupAll no longer treats him as absent.
                    Party.PartyRoster.Instance.Leave(player, id);
                    Party.CompanionSnapshot.Forget(id);
                    break;
                case CompanionOrder.Regroup:
                    // Regroup never changes membership and is refused unless the companion is
                    // following this player.
                    if (!companion.Following || companion.LeaderId != player.GetPlayerID()) return false;
                    break;
            }
            companion.RequestOrder(player.GetPlayerID(), order, id);
            message = Localization.Tr.Get(SayKey(order));
            return true;
        }

        /// <summary>
        /// Regroup and any unlisted order share the default key.
        /// </summary>
        internal static string SayKey(CompanionOrder order)
        {
            switch (order)
            {
                case CompanionOrder.Follow: return "say_follow";
                case CompanionOrder.Guard: return "say_guard";
                case CompanionOrder.Rest: return "say_rest";
                case CompanionOrder.Explore: return "say_explore";
                case CompanionOrder.Dismiss: return "say_dismiss";
                default: return "say_regroup";
            }
        }
    }
}
