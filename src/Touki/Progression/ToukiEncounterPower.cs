/*
 * Encounter power is ten per Touki level for an awakened player, and zero for a missing or
 * unawakened one.
 */
using PRIRONOR.Touki.Resources;

namespace PRIRONOR.Touki.Progression
{
    internal static class ToukiEncounterPower
    {
        internal static float Read(Player player)
        {
            if (player == null || !ToukiState.IsAwakenedFor(player)) return 0f;
            return ToukiState.GetLevel(player) * 10f;
        }
    }
}
