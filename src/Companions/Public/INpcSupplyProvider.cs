/*
 * Synchronous buy contract returning bought units and spent amount through out parameters.
 */
namespace PRIRONOR.Companions.Public
{
    public interface INpcSupplyProvider
    {
        bool TryBuy(Character npc, string itemId, int maxUnits, int budget, out int bought, out int spent);
    }
}
