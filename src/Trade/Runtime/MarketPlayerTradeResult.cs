/*
 * Results of applying a player trade; zero is Applied, so an unset result reads as success.
 */
using HarmonyLib;
using PRIRONOR.Trade.Bank;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Valuation;
using UnityEngine;

namespace PRIRONOR.Trade.Runtime
{
    internal enum MarketPlayerTradeResult
    {
        Applied = 0,
        AlreadyApplied = 1,
        Rejected = 2,
        InventoryChanged = 3,
        PersistenceFailed = 4,
        RequiresReview = 5
    }
}
