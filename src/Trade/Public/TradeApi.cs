using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Trade.Career;
using PRIRONOR.Trade.Runtime;
using PRIRONOR.Trade.Valuation;
using UnityEngine;

namespace PRIRONOR.Trade.Public
{
    /// <summary>
    /// What other plugins call: merchants on their own objects, merchant talk, the guild link that
    /// grades the career, and purchases made by companions at the shops around them.
    /// </summary>
    public static class TradeApi
    {
        private static GuildLink _guild;

        /// <summary>Adds a market store to the object if it has none and gives it the profile.</summary>
        public static void ConfigureMerchant(GameObject merchant, MerchantProfile profile)
        {
            if (merchant == null || profile == null)
                return;
            var store = merchant.GetComponent<MarketTraderStore>();
            if (store == null)
                store = merchant.AddComponent<MarketTraderStore>();
            store.Configure(profile);
            // The server seeds the stored state now; a view that is not ready yet is seeded on the
            // first snapshot request instead.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                store.InitializeOnServer();
        }

        public static bool OpenMerchant(GameObject merchant, Player player)
        {
            var store = merchant != null ? merchant.GetComponent<MarketTraderStore>() : null;
            var window = MarketTradeWindow.Instance;
            return store != null && window != null && window.Open(store, player);
        }

        public static void CollectMerchantTalk(GameObject merchant, Player player,
            List<ConversationOption> options, int order)
        {
            MerchantConversation.Collect(merchant, player, options, order);
        }

        /// <summary>The latest link wins; disposing it clears it only while it is still the current one.</summary>
        public static IDisposable RegisterGuildLink(Func<Player, int> rank, Func<Player, int> grantReputation)
        {
            _guild = new GuildLink(rank, grantReputation);
            return _guild;
        }

        /// <summary>-1 while no guild is linked, which the career rules read as unknown and never gate on.</summary>
        public static int GuildRankOf(Player player)
        {
            var link = _guild;
            return link != null && link.Rank != null && player != null ? link.Rank(player) : -1;
        }

        public static int RewardSupplierDelivery(Player player)
        {
            var link = _guild;
            return link != null && link.Grant != null && player != null ? link.Grant(player) : 0;
        }

        /// <summary>
        /// Buys for an NPC at the nearest store within the radius that this machine owns; the store's
        /// stock falls and its cash rises by what was spent.
        /// </summary>
        public static bool TryNpcBuyNear(Vector3 point, float radius, string itemId, int maxUnits, int budget,
            out int bought, out int spent)
        {
            return BuyNear(point, radius, itemId, maxUnits, budget, null, out bought, out spent);
        }

        /// <summary>Asks the server to buy; done gets what was bought and spent, or (0, 0) on refusal or timeout.</summary>
        public static bool TryNpcBuyNearAsync(Vector3 point, float radius, string itemId, int maxUnits, int budget,
            Action<int, int> done)
        {
            return done != null && NpcPurchaseRpc.Begin(point, radius, itemId, maxUnits, budget, done);
        }

        internal static bool BuyNear(Vector3 point, float radius, string itemId, int maxUnits, int budget,
            string requestId, out int bought, out int spent)
        {
            bought = spent = 0;
            if (string.IsNullOrEmpty(itemId) || maxUnits <= 0 || budget <= 0 || !(radius > 0f))
                return false;
            var stores = new List<MarketTraderStore>();
            for (var i = 0; i < MarketTraderStore.Loaded.Count; i++)
            {
                var store = MarketTraderStore.Loaded[i];
                if (store != null && (store.transform.position - point).sqrMagnitude <= radius * radius)
                    stores.Add(store);
            }
            stores.Sort((a, b) => (a.transform.position - point).sqrMagnitude
                .CompareTo((b.transform.position - point).sqrMagnitude));
            for (var i = 0; i < stores.Count; i++)
            {
                stores[i].InitializeOnServer();
                if (stores[i].TryNpcPurchase(requestId, itemId, maxUnits, budget, out bought, out spent) && bought > 0)
                    return true;
                bought = spent = 0;
            }
            return false;
        }

        private sealed class GuildLink : IDisposable
        {
            internal readonly Func<Player, int> Rank;
            internal readonly Func<Player, int> Grant;

            internal GuildLink(Func<Player, int> rank, Func<Player, int> grant)
            {
                Rank = rank;
                Grant = grant;
            }

            public void Dispose()
            {
                if (ReferenceEquals(_guild, this))
                    _guild = null;
            }
        }
    }

    /// <summary>
    /// A merchant other than a vanilla trader: opening cash, offers, what it buys back, when it
    /// trades, and the price share it pays for categories it does not favour.
    /// </summary>
    public sealed class MerchantProfile
    {
        private readonly TradeItemCategory[] _favoured;
        private readonly float _affinity;

        public string Id { get; }
        public int InitialCash { get; }
        public IReadOnlyList<MerchantOffer> Offers { get; }
        public Func<ItemDrop.ItemData, bool> AcceptsSale { get; }
        public Func<GameObject, Player, bool> Available { get; }

        public MerchantProfile(string id, int initialCash, MerchantOffer[] offers,
            Func<ItemDrop.ItemData, bool> acceptsSale)
            : this(id, initialCash, offers, acceptsSale, null, 1f, null) { }

        public MerchantProfile(string id, int initialCash, MerchantOffer[] offers,
            Func<ItemDrop.ItemData, bool> acceptsSale, TradeItemCategory[] favoured, float affinity)
            : this(id, initialCash, offers, acceptsSale, favoured, affinity, null) { }

        public MerchantProfile(string id, int initialCash, MerchantOffer[] offers,
            Func<ItemDrop.ItemData, bool> acceptsSale, Func<GameObject, Player, bool> available)
            : this(id, initialCash, offers, acceptsSale, null, 1f, available) { }

        private MerchantProfile(string id, int initialCash, MerchantOffer[] offers,
            Func<ItemDrop.ItemData, bool> acceptsSale, TradeItemCategory[] favoured, float affinity,
            Func<GameObject, Player, bool> available)
        {
            Id = id ?? string.Empty;
            InitialCash = initialCash;
            Offers = offers != null ? (MerchantOffer[])offers.Clone() : new MerchantOffer[0];
            AcceptsSale = acceptsSale;
            _favoured = favoured;
            _affinity = affinity;
            Available = available;
        }

        /// <summary>Favoured categories, or every category when none is named, sell at full price.</summary>
        public float SaleAffinity(TradeItemCategory category)
        {
            return _favoured == null || _favoured.Length == 0 || Array.IndexOf(_favoured, category) >= 0
                ? 1f
                : _affinity;
        }
    }

    /// <summary>
    /// One stocked item. Without a unit price the store sells it at its value plus 15 percent; a
    /// required global key hides it until the world has that key.
    /// </summary>
    public sealed class MerchantOffer
    {
        public string PrefabId { get; }
        public int Stock { get; }
        public string RequiredGlobalKey { get; }
        public int UnitPrice { get; }

        public MerchantOffer(string prefabId, int stock, string requiredGlobalKey = "", int unitPrice = 0)
        {
            PrefabId = prefabId ?? string.Empty;
            Stock = stock;
            RequiredGlobalKey = requiredGlobalKey ?? string.Empty;
            UnitPrice = unitPrice;
        }
    }
}
