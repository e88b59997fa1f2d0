/*
 * Lets companions buy from trade shops within 15 units of their position, either synchronously or
 * with a completion callback, and values items for NPC trade by prefab and quality; both
 * registrations last from enable to disable.
 */
using System;
using BepInEx;
using PRIRONOR.Companions.Public;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Valuation;
using UnityEngine;

namespace PRIRONOR.Companions.Trade
{
    // The companions' buyer.
    [BepInPlugin("elriren.mt.companions.trade", "MT Companions Trade", "0.3.0")]
    [BepInDependency("elriren.mt.companions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("elriren.mt.trade", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class CompanionSupplyIntegration : BaseUnityPlugin, INpcSupplyProvider, INpcSupplyAsyncProvider,
        INpcTradeValuation
    {
        const float ShopRadius = 15f;

        System.IDisposable _lease;
        System.IDisposable _trade;

        void OnEnable()
        {
            _lease = NpcSupplyApi.Register(this);
            _trade = NpcTradeApi.Register(this);
        }

        void OnDisable()
        {
            if (_lease != null) _lease.Dispose();
            _lease = null;
            if (_trade != null) _trade.Dispose();
            _trade = null;
        }

        public float Value(string prefab, int quality)
        {
            // Each quality step above 1 adds half the base value: quality 3 gives 1 + 0.5 × 2 =
            // twice the prefab value, and quality 0 or 1 gives the base.
            return TradeItemValue.PrefabValue(prefab) * (1f + .5f * Math.Max(0, quality - 1));
        }

        public bool TryBuy(Character npc, string itemId, int maxUnits, int budget,
                           out int bought, out int spent)
        {
            // Outputs start at zero, so a null NPC returns false with nothing bought or spent.
            bought = spent = 0;
            return npc != null && TradeApi.TryNpcBuyNear(npc.transform.position, ShopRadius, itemId,
                maxUnits, budget, out bought, out spent);
        }

        public bool TryBeginBuy(Character npc, string itemId, int maxUnits, int budget, Action<int, int> done)
        {
            // A null NPC returns false without starting a purchase, so done is not called from
            // here.
            return npc != null && TradeApi.TryNpcBuyNearAsync(npc.transform.position, ShopRadius, itemId,
                maxUnits, budget, done);
        }
    }
}
