/*
 * Runs scouting expeditions for the local player. Order checks enrolment, rank, that no journey is
 * active, the rest period, server location data and payment. It then fixes the outcome and return
 * time up front and stores the serialised order in the player's custom data under a per-world key.
 * Tick is polled, works at most every 5 seconds, and waits for the return time. It then
 * re-validates the target place and sends the result letter; only after that does it clear the
 * order, record the return day and, for success or partial results, pin the place on the minimap.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Mail;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.World;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    // Keeps one authoritative journey and a small cooldown. The pure rule decides; this class touches Valheim.
    internal static class GuildScoutService
    {
        private const string OrderKey = "mt_guild_scout.", RestKey = "mt_guild_scout_rest.";
        /// <summary>
        /// Radius in world units of the random offset applied to a partial result's pin.
        /// </summary>
        private const float PartialError = 220f;
        private static float _nextReview;
        // The world-scoped keys are cached until the local player or world identity changes.
        private static Player _cachedPlayer; private static long _cachedWorld;
        private static string _orderKey, _restKey;
        // The order is read on every frame of the expedition board; cache it
        // against its serialised form so the parse runs once per change.
        private static string _serializedOrder; private static GuildScoutOrder _cachedOrder;
        /// <summary>
        /// Rebuilds the keys when the player instance or the world id changes, and drops the parsed
        /// order so it is read again under the new key.
        /// </summary>
        private static void PrepareKeys(Player player)
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (ReferenceEquals(player, _cachedPlayer) && _orderKey != null && world == _cachedWorld) return;
            _cachedPlayer = player; _cachedWorld = world;
            string id = world.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _orderKey = OrderKey + id; _restKey = RestKey + id;
            _serializedOrder = null; _cachedOrder = null;
        }
        private static string World { get { return (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L).ToString(CultureInfo.InvariantCulture); } }
        private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; } }
        private static float DayLength { get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; } }
        internal static string Name(string id) { return Tr.Get("guild_scout_dest_" + id); }
        internal static string CompanyName(GuildScoutCompany c) { return Tr.Get("guild_scout_company_" + ((int)c).ToString()); }
        /// <summary>
        /// Returns null with no player or custom data, otherwise the order parsed from the current
        /// world's key.
        /// </summary>
        internal static GuildScoutOrder Current(Player p)
        {
            if (p == null || p.m_customData == null) return null;
            PrepareKeys(p);
            string value; p.m_customData.TryGetValue(_orderKey, out value);
            if (!string.Equals(value, _serializedOrder, StringComparison.Ordinal)) { _serializedOrder = value; _cachedOrder = GuildScoutRules.Read(value); }
            return _cachedOrder;
        }
        /// <summary>
        /// Returns -1 when no rest day is stored or it does not parse as an integer.
        /// </summary>
        internal static long LastReturnDay(Player p)
        {
            if (p == null || p.m_customData == null) return -1;
            PrepareKeys(p);
            string value;
            if (!p.m_customData.TryGetValue(_restKey, out value)) return -1;
            long day; return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out day) ? day : -1;
        }
        /// <summary>
        /// Remaining in-game days, never below zero: 2700 seconds left with 1800-second days gives
        /// 1.5.
        /// </summary>
        internal static float DaysLeft(GuildScoutOrder order) { return order == null ? 0f : Mathf.Max(0f, (float)((order.ReturnTime - Now) / DayLength)); }
        /// <summary>
        /// Checks stop at the first failure with a localised reason in message; gold is taken only
        /// after a place has been chosen, and the result is decided now rather than on return.
        /// </summary>
        internal static bool Order(Player p, GuildScoutDestination d, GuildScoutCompany c, long today, out string message)
        {
            message = string.Empty;
            // The destination must be the same registered instance, and the company must lie
            // within the Trackers..Elite range.
            if (p == null || p != Player.m_localPlayer || !p.IsOwner() || p.IsDead() || d == null || GuildScoutRules.Find(d.Id) != d || c < GuildScoutCompany.Trackers || c > GuildScoutCompany.Elite) return false;
            if (!GuildServiceAccess.IsRegistered(p)) { message = Tr.Get("guild_enrollment_visit_board"); return false; }
            int incomplete; bool promote; Vector3 place; int cost; PRIRONOR.Foundation.Public.World.WorldSeason season; int seed; GuildScoutOrder order;
            // A contract store that fails to load is reported as rank too low.
            if (!GuildMissionContractPersistence.TryLoad(p.m_customData, out _, out incomplete, out promote) || !GuildScoutRules.CompanyAllowed(c, GuildAscent.Rank(p, incomplete, promote))) { message = Tr.Get("guild_rank_too_low"); return false; }
            if (Current(p) != null) { message = Tr.Get("guild_scout_busy"); return false; }
            if (GuildScoutRules.Resting(LastReturnDay(p), today)) { message = Tr.Get("guild_scout_resting"); return false; }
            // If no answer has been accepted yet, this call only sends the request and the order
            // fails with the asking message.
            GuildScoutLocations.Request();
            if (!GuildScoutLocations.Ready) { message = Tr.Get("guild_scout_asking"); return false; }
            if (!GuildScoutLocations.Choose(d, p.transform.position, out place)) { message = Tr.Get("guild_scout_all_known"); return false; }
            cost = GuildScoutRules.Cost(d, c);
            if (!TryPay(p, cost)) { message = string.Format(CultureInfo.InvariantCulture, Tr.Get("guild_scout_no_gold"), cost); return false; }
            season = WorldCalendarRules.GetDate(today, 20).Season;
            // The seed mixes the player id, the current time and a rules seed from world,
            // destination and day, so it varies with the moment of ordering as well as the day.
            seed = (int)p.GetPlayerID() ^ (int)(Now * 7.0) ^ GuildScoutRules.Seed(World, d.Id, today, "order");
            // Return time is now plus the rule's day count times the day length; for example 2
            // days of 1800 s ordered at 10000 s return at 13600 s.
            order = new GuildScoutOrder { Destination = d.Id, Company = c, Cost = cost, Result = GuildScoutRules.Decide(d, c, season, seed), ReturnTime = Now + GuildScoutRules.Days(d, c, season) * DayLength, HasPlace = true, X = place.x, Z = place.z };
            p.m_customData[OrderKey + World] = GuildScoutRules.Write(order);
            message = string.Format(CultureInfo.InvariantCulture, Tr.Get("guild_scout_sent"), CompanyName(c), Name(d.Id));
            return true;
        }
        internal static void Tick(Player p, long today)
        {
            // Throttled to one check every 5 seconds of Time.time.
            if (p == null || p != Player.m_localPlayer || Time.time < _nextReview) return;
            _nextReview = Time.time + 5f;
            GuildScoutOrder order = Current(p);
            if (order == null || Now < order.ReturnTime) return;
            GuildScoutDestination d = GuildScoutRules.Find(order.Destination);
            Vector3 place = new Vector3(order.X, 0f, order.Z); bool lost = false;
            if (order.Result != GuildScoutResult.Failure)
            {
                GuildScoutLocations.Request();
                // No map, no world locations snapshot, or no already-selected place to reconsider yet. Retry later.
                if (!GuildScoutLocations.Ready || Minimap.instance == null) return;
                // A success or partial whose place has become known since ordering, or that has
                // none, is redirected to another unknown place; if none remains the journey is
                // lost and, below, the full cost is refunded.
                if (!order.HasPlace || GuildScoutLocations.IsKnown(place)) lost = !GuildScoutLocations.Choose(d, p.transform.position, out place);
            }
            // Only a failure refunds by rule; success and partial refund nothing.
            int refund = order.Result == GuildScoutResult.Failure ? GuildScoutRules.RefundOnFailure(order.Cost, order.Company) : 0;
            GuildMailRules.MailType type = order.Result == GuildScoutResult.Success ? GuildMailRules.MailType.ExpeditionSuccess : order.Result == GuildScoutResult.Partial ? GuildMailRules.MailType.ExpeditionPartial : GuildMailRules.MailType.ExpeditionFailure;
            if (lost) { type = GuildMailRules.MailType.ExpeditionLost; refund = order.Cost; }
            // If the letter cannot be sent, the order stays stored and a later tick tries again,
            // so the result is not dropped.
            if (!GuildMailService.SendLetter(p, type, refund, Name(order.Destination), CompanyName(order.Company))) return;
            p.m_customData.Remove(OrderKey + World);
            p.m_customData[RestKey + World] = today.ToString(CultureInfo.InvariantCulture);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Tr.Get("guild_scout_back"));
            // Lost, failed and unknown-destination journeys stop here with no pin.
            if (lost || order.Result == GuildScoutResult.Failure || d == null) return;
            // The exact place is remembered before any partial offset, so it counts as known even
            // though the shown pin may be up to 220 units away.
            GuildScoutLocations.Remember(place);
            bool partial = order.Result == GuildScoutResult.Partial;
            if (partial)
            {
                Vector2 error = UnityEngine.Random.insideUnitCircle * PartialError;
                place += new Vector3(error.x, 0f, error.y);
            }
            Minimap.instance.DiscoverLocation(place, Minimap.PinType.Boss, Name(d.Id) + (partial ? " (?)" : ""), false);
        }
        /// <summary>
        /// Records today as the last return day, which Order checks through LastReturnDay.
        /// </summary>
        internal static void MarkReturned(Player p, long today) { if (p != null && p.m_customData != null) { p.m_customData[RestKey + World] = today.ToString(CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Counts coins by their shared item name before removing any, so a shortfall takes nothing
        /// and returns false; a missing coin prefab or inventory also returns false.
        /// </summary>
        internal static bool TryPay(Player p, int cost)
        {
            Inventory inventory = p.GetInventory(); GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (inventory == null || drop == null) return false;
            string name = drop.m_itemData.m_shared.m_name;
            if (inventory.CountItems(name) < cost) return false;
            inventory.RemoveItem(name, cost); return true;
        }
    }
}
