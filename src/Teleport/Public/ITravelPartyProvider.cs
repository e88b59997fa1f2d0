using UnityEngine;

namespace PRIRONOR.Teleport.Public
{
    /// <summary>Private provider hook; absent in clients and when no party provider exists.</summary>
    public interface ITravelPartyProvider
    {
        /// <summary>
        /// Called only after travel has been accepted; since the provider may be absent, callers
        /// must tolerate none existing.
        /// </summary>
        void OnTravelAccepted(Player leader, Vector3 destination, Quaternion rotation);
    }
}
