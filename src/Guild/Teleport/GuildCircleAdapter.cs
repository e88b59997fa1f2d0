/*
 * Wraps a live teleport circle or a saved snapshot of one for the guild outpost rules.
 * GuildTeleportEconomy quotes coin fares for travel and reserves payments. A payment takes the
 * coins only when committed.
 */
using System.Collections.Generic;
using PRIRONOR.Guild.Outposts;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Public;
using UnityEngine;

namespace PRIRONOR.Guild.Teleport;

// Exposes a teleport circle, live or as a snapshot, to the guild outpost rules.
internal sealed class GuildCircleAdapter : IGuildOutpostCircle
{
    private readonly TeleportCircle _circle; private readonly CircleInfo _snapshot;
    internal GuildCircleAdapter(TeleportCircle circle) { _circle = circle; }
    internal GuildCircleAdapter(CircleInfo snapshot) { _snapshot = snapshot; }
    /// <summary>
    /// A live circle is preferred. With neither circle nor snapshot, the properties read as an
    /// empty id, false, and seller 0.
    /// </summary>
    private CircleInfo Info => _circle != null ? _circle.Info : _snapshot;
    public string CircleId => Info?.Id ?? string.Empty;
    public bool IsWorldCircle => Info?.IsWorld ?? false;
    public bool IsGuildOwned => Info?.Owner == CircleOwner.Guild;
    public long SellerId => Info?.SellerId ?? 0L;
    /// <summary>
    /// Counts the seller's guild-owned world circles sold before this one: lower SaleOrder first,
    /// with ties broken by ordinal id. The current circle never counts itself. If
    /// MaximumRentCircles is 2 and the seller's circles have SaleOrder 1, 2 and 3, the third finds
    /// 2 earlier and is not eligible.
    /// </summary>
    public bool SellerRentEligible
    {
        get
        {
            CircleInfo current = Info;
            if (current == null || current.SellerId == 0L || current.Owner != CircleOwner.Guild) return false;
            IReadOnlyList<CircleInfo> all = TeleportApi.GetWorldCircles();
            int earlier = 0;
            for (int i = 0; i < all.Count; i++)
            {
                CircleInfo candidate = all[i];
                if (candidate.Owner != CircleOwner.Guild || candidate.SellerId != current.SellerId || !candidate.IsWorld)
                    continue;
                if (candidate.SaleOrder < current.SaleOrder ||
                    candidate.SaleOrder == current.SaleOrder &&
                    System.StringComparer.Ordinal.Compare(candidate.Id, current.Id) < 0)
                    earlier++;
            }
            return earlier < GuildOutpostSettings.MaximumRentCircles;
        }
    }
}

// Charges the guild outpost travel fare in coins.
internal sealed class GuildTeleportEconomy : ITeleportEconomy
{
    /// <summary>
    /// A missing player or destination costs 0. Otherwise GuildOutpostRules.TravelFare sets the
    /// amount from guild ownership, the seller and the traveller.
    /// </summary>
    public int Quote(Player player, Vector3 origin, CircleInfo destination)
    {
        return player == null || destination == null
            ? 0
            : GuildOutpostRules.TravelFare(
                destination.Owner == CircleOwner.Guild,
                destination.SellerId,
                player.GetPlayerID(),
                GuildOutpostSettings.Fare);
    }

    public bool TryReserve(Player player, Vector3 origin, CircleInfo destination,
        string receiptId, out ITravelPayment payment, out string reason)
    {
        payment = null;
        reason = null;
        // Reservations are made only for the local player and need a receipt id.
        if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(receiptId)) return false;
        int fare = Quote(player, origin, destination);
        // Reserving only checks the coin count. No coins are removed until Commit.
        if (player.GetInventory() is not { } inventory || inventory.CountItems("$item_coins") < fare)
        {
            reason = global::Localization.instance.Localize("$mttele_tele_tarifa_falta", fare.ToString());
            return false;
        }
        payment = new FarePayment(inventory, fare, receiptId);
        return true;
    }

    private sealed class FarePayment : ITravelPayment, ITravelPaymentValidation
    {
        private Inventory _inventory;
        private readonly int _fare;
        private bool _committed;
        public string ReceiptId { get; }
        internal FarePayment(Inventory inventory, int fare, string receipt)
        { _inventory = inventory; _fare = fare; ReceiptId = receipt; }
        /// <summary>
        /// Coins are counted again at commit time, since they may have been spent since the
        /// reservation. CanCommit is false after Dispose or after a commit.
        /// </summary>
        public bool CanCommit => _inventory != null && !_committed &&
            _inventory.CountItems("$item_coins") >= _fare;
        /// <summary>
        /// Calling Commit again does nothing. It throws if the coins are no longer there, and a
        /// fare of 0 removes nothing.
        /// </summary>
        public void Commit()
        {
            if (_committed) return;
            if (!CanCommit) throw new System.InvalidOperationException("Travel fare is no longer available.");
            if (_fare > 0) _inventory.RemoveItem("$item_coins", _fare);
            _committed = true;
        }
        // Expiry/abort releases reservation; the buyer keeps the fare.
        public void Dispose() { _inventory = null; }
    }
}
