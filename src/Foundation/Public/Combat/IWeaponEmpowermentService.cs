/*
 * Service contract: register a provider for a disposable handle, and query whether empowerment is
 * active for a player.
 */
using System;

namespace PRIRONOR.Foundation.Public.Combat
{
    public interface IWeaponEmpowermentService
    {
        IDisposable Register(IWeaponEmpowermentProvider provider);
        bool IsActive(long playerId);
    }
}
