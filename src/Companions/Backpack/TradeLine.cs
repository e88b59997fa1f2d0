/*
 * Value-type trade line holding a prefab name, a count and a quality.
 */
namespace PRIRONOR.Companions.Backpack
{
    internal struct TradeLine
    {
        internal string Prefab;
        internal int Count;
        internal int Quality;
    }
}
