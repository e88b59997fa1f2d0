using System;
using PRIRONOR.Foundation.Npc;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Facts and doings for the bodies NPCs leave behind.
    /// </summary>
    public static class NpcRemains
    {
        /// <summary>Raised once for every remains made from an NPC body, whether or not it can burn.</summary>
        public static event Action<Humanoid, Ragdoll> Created;

        /// <summary>
        /// Raised once for every remains brought back from its save. <see cref="Created"/> does
        /// not fire on that road.
        /// </summary>
        public static event Action<Ragdoll> Restored;

        /// <summary>Whether this body is a human NPC rather than a player.</summary>
        public static bool IsHuman(Humanoid body)
        {
            // A marker component is what separates a human NPC from other non-player humanoids.
            return body != null && !body.IsPlayer() && body.GetComponent<NpcHumanTraitsMarker>() != null;
        }

        /// <summary>Sets the body alight. Only remains sustaining an NPC burn accept this.</summary>
        public static void Burn(Ragdoll remains) => remains?.GetComponent<NpcCorpse>()?.Ignite();

        /// <summary>
        /// Subscribers run synchronously, and an exception thrown by one stops the rest.
        /// </summary>
        internal static void RaiseCreated(Humanoid body, Ragdoll remains) => Created?.Invoke(body, remains);

        internal static void RaiseRestored(Ragdoll remains) => Restored?.Invoke(remains);
    }
}
