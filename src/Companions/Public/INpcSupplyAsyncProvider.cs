/*
 * Asynchronous buy contract taking an item id, a unit cap and a budget, and reporting back through
 * an Action<int, int> callback.
 */
using System;

namespace PRIRONOR.Companions.Public
{
    public interface INpcSupplyAsyncProvider
    {
        bool TryBeginBuy(Character npc, string itemId, int maxUnits, int budget, Action<int, int> done);
    }
}
