namespace PRIRONOR.Teleport.Public
{
    /// <summary>
    /// Boundary to the private, generic Travel Trade. Distance and landing
    /// safety are data calculated by the caller.
    /// </summary>
    public interface ITeleportEconomy
    {
        /// <summary>Quote through the server's prevailing market.</summary>
        int Quote(Player player, UnityEngine.Vector3 origin, CircleInfo destination);

        /// <summary>Complete a travel-cost charge and obtain its detached safety payment.</summary>
        bool TryReserve(Player player, UnityEngine.Vector3 origin,
                        CircleInfo destination, string receiptId,
                        out ITravelPayment payment, out string reason);
    }
}
