using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Per-body flags that restrict how an adventurer picks its spells.
    /// </summary>
    public sealed class NpcSpellCastingProfile : MonoBehaviour
    {
        /// <summary>
        /// Whether this body belongs to the tank role.
        /// </summary>
        public bool Tank { get; set; }

        /// <summary>
        /// Permits only a spell supplied by a weapon this mage is currently wearing. Neither flag
        /// creates a spell or grants a binding.
        /// </summary>
        public bool StaffOnly { get; set; }

        /// <summary>Whether a body has opted into the tank role.</summary>
        public static bool IsTank(Character actor)
        {
            // A body without the profile counts as not a tank.
            var profile = actor != null
                ? actor.GetComponent<NpcSpellCastingProfile>()
                : null;
            return profile != null && profile.Tank;
        }
    }
}
