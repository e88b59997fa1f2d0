using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Teleport.Public
{
    /// <summary>
    /// Replaceable companion beside Travel. Implementations may apply follow
    /// policy.
    /// </summary>
    public interface ITravelFollowerProvider
    {
        /// <summary>
        /// Fills the caller's list; the caller owns that list and may reuse it.
        /// </summary>
        void Collect(Player leader, List<Character> followers);
        /// <summary>
        /// Follow state is keyed by the leader's numeric id, not by a reference.
        /// </summary>
        bool IsFollowing(Character follower, long leaderId);
        /// <summary>
        /// Called after the move with both the origin and the destination points.
        /// </summary>
        void Arrived(Character follower, Vector3 from, Vector3 destination);
    }
}
