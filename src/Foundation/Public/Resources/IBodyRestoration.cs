/*
 * Restores a player's body by id with an assimilation factor, returning a bool.
 */
namespace PRIRONOR.Foundation.Public.Resources
{
    public interface IBodyRestoration
    {
        bool TryRestore(long playerId, float assimilationFactor);
    }
}
