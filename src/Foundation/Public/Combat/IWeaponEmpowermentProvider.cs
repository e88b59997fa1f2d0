/*
 * Contract reporting whether empowerment is active for a player id.
 */
namespace PRIRONOR.Foundation.Public.Combat
{
    public interface IWeaponEmpowermentProvider
    {
        bool IsActive(long playerId);
    }
}
