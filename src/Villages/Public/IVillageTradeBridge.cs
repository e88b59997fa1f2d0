using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Villages.Public
{
    /// <summary>
    /// Public seam from Village to its optional Trade lifecycle owner.
    /// Implementations must be replaceable without Village referencing an
    /// MT.Trade assembly and must return no destructive authority to Village.
    /// </summary>
    public interface IVillageTradeBridge
    {
        /// <summary>
        /// Set up once for a market object before Open is called.
        /// </summary>
        void Configure(GameObject villageMarket);
        /// <summary>
        /// Returns false when no trade view was opened.
        /// </summary>
        bool Open(GameObject villageMarket, Player player);
        /// <summary>Replaceable bounded talk presentation; empty/absent contributes no option.</summary>
        void CollectTalk(GameObject villageMarket, Player player,
                         List<PRIRONOR.Foundation.Public.Npc.ConversationOption> options);
    }
}
