using PRIRONOR.Foundation.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// The pursuit a hero is currently carrying, as the arbitrator sees it. Exposed flat so that
    /// another layer does not have to carry a Foundation type across the boundary.
    /// </summary>
    public struct NpcThreat
    {
        /// <summary>The id of the creature being pursued; zero where that is not known.</summary>
        public int Id { get; private set; }

        /// <summary>Larger is more urgent. Zero where no urgency scale is published.</summary>
        public int Priority { get; private set; }

        /// <summary>Whether the creature is threatening an ally rather than the hero.</summary>
        public bool IsThreateningAlly { get; private set; }

        /// <summary>Whether the creature still exists to come back to at all.</summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// The default struct reads as an unknown, invalid threat with every field zero or false.
        /// </summary>
        public NpcThreat(int id, int priority, bool isThreateningAlly, bool isValid)
        {
            Id = id;
            Priority = priority;
            IsThreateningAlly = isThreateningAlly;
            IsValid = isValid;
        }
    }
}
