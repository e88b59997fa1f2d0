/*
 * Two explorer mode values; Follow is value zero and the default.
 */
namespace PRIRONOR.Companions.Orders
{
    internal enum ExplorerMode
    {
        Follow,
        Reconnaissance
    }
}
