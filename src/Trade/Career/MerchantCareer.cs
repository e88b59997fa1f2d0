/*
 * Tracks a player's merchant experience and supplier agreements, keeping both as invariant-culture
 * strings in the player's custom data dictionary. Sale income feeds experience through
 * OnSaleApplied, which caps the award per world day using a "day:count" record. AddXp compares the
 * level before and after each write to announce a level-up. Agreements are parsed into a fresh
 * list on every call, changed in memory, and persisted only through Save, which drops finished
 * entries. Offer, Deliver and Summary run Expire first. MerchantConversation builds a shopkeeper's
 * dialogue options that route to these methods, matching agreements by the store's ZDO id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using PRIRONOR.Trade.Valuation;
using PRIRONOR.Trade.Localization;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Runtime;

namespace PRIRONOR.Trade.Career;

/// <summary>
/// Per-character career state:
/// experience with a daily sale cap, and supply agreements with stores.
/// Money stays in the inventory. Everything lives in the character's custom data.
/// </summary>
internal static class MerchantCareer
{
    /// <summary>
    /// The three custom-data keys hold, in order: experience as a long, the sale record as
    /// "day:count", and agreements in SupplierAgreementRules' serialized form.
    /// </summary>
    internal const string XpKey = "MT.Trade.Career.Xp";
    internal const string SaleDayKey = "MT.Trade.Career.SaleDay";
    internal const string AgreementsKey = "MT.Trade.Career.Agreements";

    /// <summary>
    /// A missing player, missing data, a missing key or unparseable text all read as 0, and a
    /// negative stored value is clamped to 0, so callers never get a negative total.
    /// </summary>
    internal static long Xp(Player p)
    {
        return p == null || p.m_customData == null
               || !p.m_customData.TryGetValue(XpKey, out var text)
               || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture,
                                 out var value)
            ? 0
            : Math.Max(0, value);
    }

    /// <summary>
    /// The level also takes the player's guild rank, so it can change without any change in
    /// experience.
    /// </summary>
    internal static int Level(Player p)
        => MerchantCareerRules.Level(Xp(p), TradeApi.GuildRankOf(p));

    /// <summary>
    /// Non-positive amounts are ignored. The level is sampled before and after the write, so only a
    /// real crossing shows the centre message. Experience saturates at 10,000,000; for example,
    /// 9,999,990 + 50 stores 10,000,000.
    /// </summary>
    internal static void AddXp(Player p, int amount)
    {
        if (p == null || p.m_customData == null || amount <= 0)
            return;
        var before = Level(p);
        p.m_customData[XpKey] = Math.Min(10_000_000, Xp(p) + amount)
            .ToString(CultureInfo.InvariantCulture);
        var after = Level(p);
        if (after > before)
            p.Message(MessageHud.MessageType.Center,
                Tr.Format("career_level_up", Tr.Get($"career_level_{after}")));
    }

    /// <summary>
    /// Only the local player earns experience here. The premium flag needs the store's current bulk
    /// order to qualify for this item and quantity. The daily counter resets whenever the saved day
    /// differs or the record is malformed; a record "12:40" read on day 13 leaves sales at 0.
    /// CapSaleXp is given the amount already counted today. The record then stores sales plus the
    /// experience granted, so it counts experience awarded today, not the number of sales.
    /// </summary>
    internal static void OnSaleApplied(Player p, MarketTraderStore store, string itemId,
                                       int quantity, int total)
    {
        if (p == null || p != Player.m_localPlayer || p.m_customData == null)
            return;
        var premium = store != null && store.TryGetOrder(out var order) &&
                      MarketBulkOrderRules.QualifiesForPremium(order, itemId, quantity);
        var day = MarketTraderStore.CurrentWorldDay();
        var sales = 0;
        if (p.m_customData.TryGetValue(SaleDayKey, out var raw))
        {
            var parts = raw.Split(new[] { ':' });
            if (parts.Length == 2 &&
                long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                              out var savedDay) && savedDay == day)
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out sales);
        }
        var xp = MerchantCareerRules.CapSaleXp(
            MerchantCareerRules.SaleXp(total, premium), sales);
        // Returning here before the write leaves the day record untouched when nothing is awarded.
        if (xp <= 0)
            return;
        p.m_customData[SaleDayKey] = day.ToString(CultureInfo.InvariantCulture)
            + ":" + (sales + xp).ToString(CultureInfo.InvariantCulture);
        AddXp(p, xp);
    }

    /// <summary>
    /// A null player or missing data leaves the text null, and that null is passed to Parse. The
    /// returned list is a new parse each time, so edits persist only through Save.
    /// </summary>
    internal static List<SupplierAgreement> Agreements(Player p)
    {
        string text = null;
        p?.m_customData?.TryGetValue(AgreementsKey, out text);
        return SupplierAgreementRules.Parse(text);
    }

    /// <summary>
    /// Finished agreements are removed from the caller's own list. When none remain, the key is
    /// deleted instead of storing an empty serialization.
    /// </summary>
    internal static void Save(Player p, List<SupplierAgreement> list)
    {
        if (p == null || p.m_customData == null)
            return;
        list.RemoveAll(a => a.Finished);
        if (list.Count == 0)
            p.m_customData.Remove(AgreementsKey);
        else
            p.m_customData[AgreementsKey] = SupplierAgreementRules.Serialize(list);
    }

    /// <summary>
    /// The ZDO uid identifies the store. An empty string means the object has no valid network
    /// view, and Offer treats that as a closed store.
    /// </summary>
    internal static string StoreKey(GameObject store)
    {
        var view = store != null ? store.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() && view.GetZDO() != null
            ? view.GetZDO().m_uid.ToString()
            : string.Empty;
    }

    /// <summary>
    /// Falls back to the raw prefab id when ObjectDB or the prefab is unavailable.
    /// </summary>
    internal static string ItemName(string itemId)
    {
        var drop = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(itemId)?.GetComponent<ItemDrop>()
            : null;
        return drop != null ? Tr.ItemName(drop.m_itemData.m_shared.m_name) : itemId;
    }

    /// <summary>
    /// Unlike ItemName, there is no fallback; Deliver treats a null token as the store being
    /// unavailable.
    /// </summary>
    internal static string ItemToken(string itemId)
    {
        var drop = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(itemId)?.GetComponent<ItemDrop>()
            : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : null;
    }

    /// <summary>
    /// Checks run in this order: a valid store, then Expire (which may save), then an existing
    /// agreement with this store, then the slot limit for the level, then an open bulk order. The
    /// quantity comes from the order size. The unit price comes from the item's base value, the
    /// player's trust with this store and the level bonus. The new agreement starts today and is
    /// saved at once.
    /// </summary>
    internal static string Offer(Player p, MarketTraderStore store)
    {
        var key = StoreKey(store != null ? store.gameObject : null);
        if (p == null || store == null || key.Length == 0)
            return Tr.Get("career_store_closed");
        var level = Level(p);
        var active = Agreements(p);
        Expire(p, active);
        if (active.Exists(a => a.StoreKey == key))
            return Tr.Get("career_already_supplier");
        if (active.Count >= MerchantCareerRules.AgreementSlots(level))
            return Tr.Get("career_no_slots");
        if (!store.TryGetOrder(out var order))
            return Tr.Get("career_need_none");
        var quantity = SupplierAgreementRules.QuantityFor(order.Quantity);
        var unit = SupplierAgreementRules.UnitPrice(TradeItemValue.PrefabValue(order.ItemId),
                                                    store.Trust(p.GetPlayerID()),
                                                    MerchantCareerRules.SupplierBonusPercent(level));
        var agreement = new SupplierAgreement
        {
            StoreKey = key,
            ItemId = order.ItemId,
            Quantity = quantity,
            UnitPrice = unit,
            StartDay = MarketTraderStore.CurrentWorldDay()
        };
        active.Add(agreement);
        Save(p, active);
        return Tr.Format("career_signed", quantity, ItemName(agreement.ItemId),
                         unit, 3, 4);
    }

    /// <summary>
    /// Delivers as much as the inventory holds, up to what the current window still needs. With
    /// Quantity 20 and InWindow 5, carrying 30 gives amount 15, while carrying 8 gives 8. Room for
    /// the coins is checked before anything is removed, so a full inventory leaves both items and
    /// agreement unchanged. Items are removed by the count that SupplierAgreementRules.Deliver
    /// returns.
    /// </summary>
    internal static string Deliver(Player p, GameObject storeObject)
    {
        var key = StoreKey(storeObject);
        var active = Agreements(p);
        Expire(p, active);
        var agreement = active.Find(x => x.StoreKey == key);
        // Save still runs here so finished agreements are pruned from storage.
        if (agreement == null)
        {
            Save(p, active);
            return Tr.Get("career_no_agreement");
        }
        var inventory = p.GetInventory();
        var token = ItemToken(agreement.ItemId);
        var coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins")
                                             : null;
        // If the item or the Coins prefab cannot be resolved, the reply is "store closed" and the
        // agreement is not touched.
        if (inventory == null || token == null || coin == null)
            return Tr.Get("career_store_closed");
        var available = inventory.CountItems(token);
        var need = agreement.Quantity - agreement.InWindow;
        var amount = Math.Min(available, need);
        // Covers both an inventory without the item and a window that is already full; the message
        // repeats the count still owed for the window.
        if (amount <= 0)
            return Tr.Format("career_bring", agreement.Quantity - agreement.InWindow,
                             ItemName(agreement.ItemId));
        var reward = amount * agreement.UnitPrice;
        if (!inventory.CanAddItem(coin, reward))
            return Tr.Get("career_inventory_full");
        var removed = SupplierAgreementRules.Deliver(agreement, amount,
                                                     out var completedWindow);
        inventory.RemoveItem(token, removed);
        inventory.AddItem(coin, reward);
        var completedText = Tr.Format("career_delivered", removed,
                                      ItemName(agreement.ItemId), reward);
        // Finishing a window grants experience equal to the whole window's value; for example, 20
        // × 5 gives 100. It also grants guild reputation. The suffix tells the last window
        // (Finished) apart from an intermediate one.
        if (completedWindow)
        {
            AddXp(p, agreement.Quantity * agreement.UnitPrice);
            var reputation = TradeApi.RewardSupplierDelivery(p);
            completedText += " " + (agreement.Finished
                ? Tr.Get("career_agreement_done") : Tr.Get("career_window_done"));
            if (reputation > 0)
                completedText += " " + Tr.Format("career_reputation", reputation);
        }
        // If this delivery finished the agreement, Save drops it from storage.
        Save(p, active);
        return completedText;
    }

    /// <summary>
    /// Cancellation only works while nothing has been delivered in the current window. No expiry
    /// pass runs here.
    /// </summary>
    internal static string Cancel(Player p, GameObject storeObject)
    {
        var key = StoreKey(storeObject);
        var active = Agreements(p);
        var removed = active.RemoveAll(a => a.StoreKey == key && a.InWindow == 0);
        Save(p, active);
        return Tr.Get(removed > 0 ? "career_cancelled" : "career_cannot_cancel");
    }

    /// <summary>
    /// Sums the late counts SupplierAgreementRules.Expire reports for today. A positive total gives
    /// one message and a save; with nothing late, or with a null player, nothing is saved here.
    /// </summary>
    internal static void Expire(Player p, List<SupplierAgreement> list)
    {
        var day = MarketTraderStore.CurrentWorldDay();
        var late = 0;
        for (var i = 0; i < list.Count; i++)
            late += SupplierAgreementRules.Expire(list[i], day);
        if (late > 0 && p != null)
        {
            p.Message(MessageHud.MessageType.TopLeft, Tr.Format("career_missed", late));
            Save(p, list);
        }
    }
}

/// <summary>Conversation choices a shopkeeper offers the player.</summary>
internal static class MerchantConversation
{
    /// <summary>
    /// Options are placed relative to order: asking about the need at order, deliver or offer at
    /// order+1, the summary at order+2 and cancel at order+3. The summary and cancel go under the
    /// "more" group. Agreement state is read once when the options are built, so Status text
    /// reflects that moment, while each Choose callback re-reads storage.
    /// </summary>
    internal static void Collect(GameObject storeOwner, Player player,
        List<PRIRONOR.Foundation.Public.Npc.ConversationOption> options, int order)
    {
        var store = storeOwner != null
            ? storeOwner.GetComponent<MarketTraderStore>()
            : null;
        if (store == null || player == null || options == null)
            return;
        options.Add(new PRIRONOR.Foundation.Public.Npc.ConversationOption
        {
            Title = Tr.Get("career_ask_need"),
            IconId = "preguntar",
            Order = order,
            Choose = p => Need(store, p)
        });
        var level = MerchantCareer.Level(player);
        var list = MerchantCareer.Agreements(player);
        var key = MerchantCareer.StoreKey(storeOwner);
        // Only an unfinished agreement with this store switches the menu to deliver and cancel.
        var active = list.Find(a => a.StoreKey == key && !a.Finished);
        if (active != null)
        {
            options.Add(new PRIRONOR.Foundation.Public.Npc.ConversationOption
            {
                Title = Tr.Get("career_deliver"),
                Order = order + 1,
                Status = active.InWindow.ToString(CultureInfo.InvariantCulture) + "/" +
                         active.Quantity.ToString(CultureInfo.InvariantCulture),
                Choose = p => MerchantCareer.Deliver(p, storeOwner)
            });
            options.Add(new PRIRONOR.Foundation.Public.Npc.ConversationOption
            {
                Title = Tr.Get("career_cancel"),
                Order = order + 3,
                InMore = true,
                Choose = p => MerchantCareer.Cancel(p, storeOwner)
            });
        }
        else
        {
            var slots = MerchantCareerRules.AgreementSlots(level);
            // This slot check skips expiry; Offer repeats it after Expire, so this flag only
            // shapes the menu.
            var available = slots > 0 && list.Count < slots;
            options.Add(new PRIRONOR.Foundation.Public.Npc.ConversationOption
            {
                Title = Tr.Get("career_offer"),
                Order = order + 1,
                Available = available,
                Status = slots == 0
                    ? Tr.Format("career_needs_level", Tr.Get("career_level_4"))
                    : available ? null : Tr.Get("career_no_slots"),
                Choose = p => MerchantCareer.Offer(p, store)
            });
        }
        if (list.Count > 0)
            options.Add(new PRIRONOR.Foundation.Public.Npc.ConversationOption
            {
                Title = Tr.Get("career_my_agreements"),
                Order = order + 2,
                InMore = true,
                Choose = Summary
            });
    }

    /// <summary>
    /// Premium returns a multiplier, and the shown percent is its excess over 1; for example, 1.15
    /// shows 15. A missing or completed order gives the "no need" text.
    /// </summary>
    static string Need(MarketTraderStore store, Player p)
    {
        if (!store.TryGetOrder(out var o) || o.Completed)
            return Tr.Get("career_need_none");
        var percent = Mathf.RoundToInt((float)((MarketBulkOrderRules.Premium(store.Trust(p.GetPlayerID())) - 1.0) * 100.0));
        return Tr.Format("career_need_order", o.Remaining,
            MerchantCareer.ItemName(o.ItemId), percent, store.Trust(p.GetPlayerID()));
    }

    /// <summary>
    /// Expires first, then writes one line per agreement. Days left are clamped to 0 for overdue
    /// agreements.
    /// </summary>
    internal static string Summary(Player p)
    {
        var list = MerchantCareer.Agreements(p);
        MerchantCareer.Expire(p, list);
        if (list.Count == 0)
            return Tr.Get("career_no_agreement");
        var text = new StringBuilder();
        var day = MarketTraderStore.CurrentWorldDay();
        for (var i = 0; i < list.Count; i++)
        {
            var a = list[i];
            if (i > 0)
                text.Append('\n');
            text.Append(Tr.Format("career_agreement_line",
                                  MerchantCareer.ItemName(a.ItemId), a.InWindow, a.Quantity,
                                  a.Windows + 1, 3,
                                  Math.Max(0, a.DueDay - day), a.UnitPrice));
        }
        return text.ToString();
    }
}
