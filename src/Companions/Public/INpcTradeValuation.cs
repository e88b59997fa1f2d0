/*
 * Valuation contract mapping a prefab name and a quality to a float value.
 */
namespace PRIRONOR.Companions.Public
{
    public interface INpcTradeValuation
    {
        float Value(string prefab, int quality);
    }
}
