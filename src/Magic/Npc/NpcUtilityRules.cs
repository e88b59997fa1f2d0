using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Magic.Npc
{
    // Magia de mundo del NPC: impulso de viento, paso del viento y aligerar. Solo la lanza quien
    // alcanza el rango mínimo de cada una.

    internal static class NpcUtilityRules
    {
        // Identificador del hechizo de cada utilidad.
        internal static string SpellOf(NpcUtility utility)
        {
            switch (utility) { case NpcUtility.Impulse: return "impulso_viento"; case NpcUtility.WindSteps: return "paso_viento"; case NpcUtility.Lighten: return "aligerar"; }
            return null;
        }
        internal static int MinimumRank(NpcUtility utility)
        {
            // Paso del viento pide rango 3; el resto, rango 1.
            return utility == NpcUtility.WindSteps ? 3 : 1;
        }
        internal static bool Known(NpcUtility utility, int rank)
        {
            string id = SpellOf(utility);
            // An unknown utility never counts as known, whatever the rank.
            return id != null && rank >= MinimumRank(utility);
        }
    }
}
