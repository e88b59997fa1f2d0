using UnityEngine;

namespace PRIRONOR.SevenPowers.Public
{
    /// <summary>
    /// Public spell surface for the primary sovereign.
    /// </summary>
    public interface IOrstedSpells
    {
        /// <summary>Cast one live spell role on nearest (GroupHeal/Ward/Cleanse) or explicit target.</summary>
        bool Cast(string spell, Character actor, Character target, float power);

        /// <summary>Begin reading a role during its real physical recitation pose.</summary>
        bool Recite(string spell, Character actor, float seconds);

        /// <summary>Return to guard and erase unspent recitation.</summary>
        void Cancel(Character actor);
    }
}
