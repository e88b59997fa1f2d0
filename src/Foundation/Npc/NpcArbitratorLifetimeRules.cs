/*
 * An arbitrator may be reused only if it exists and is not retiring.
 */
namespace PRIRONOR.Foundation.Npc
{
    internal static class NpcArbitratorLifetimeRules
    {
        internal static bool CanReuse(bool arbitratorExists, bool arbitratorIsRetiring) =>
            arbitratorExists && !arbitratorIsRetiring;
    }
}
