/*
 * Gives weapon code one property that returns the game's list of all characters through
 * Character.GetAllCharacters.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Runtime;

namespace PRIRONOR.Weapons.Runtime
{
    // Single point for entity enumeration.
    internal static class SwordQuery
    {
        internal static List<Character> All
        {
            get { return Character.GetAllCharacters(); }
        }
    }
}
