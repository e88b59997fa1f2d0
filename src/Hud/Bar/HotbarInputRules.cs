/*
 * Decides whether Alt or the plain number key triggers skills, and builds key labels for the eight
 * slots; the skill and item labels of a slot are always opposite forms.
 */
using UnityEngine;

namespace PRIRONOR.Hud.Bar;

internal static class HotbarInputRules
{
    /// <summary>
    /// Zero-based slot of the last action invoked from the hotbar, -1 before any; written by
    /// PlayerHotbarPatch.
    /// </summary>
    internal static int LastInvokedSlot = -1;
    private static readonly string[] NumberLabels = { "1", "2", "3", "4", "5", "6", "7", "8" };
    private static readonly string[] AltLabels = { "Alt+1", "Alt+2", "Alt+3", "Alt+4", "Alt+5", "Alt+6", "Alt+7", "Alt+8" };
    /// <summary>
    /// True when the Alt state matches the setting: holding Alt with skillsWithAlt on, or not
    /// holding it with the setting off.
    /// </summary>
    internal static bool IsSkillInputActive(bool altHeld, bool skillsWithAlt) => altHeld == skillsWithAlt;

    internal static string SkillLabel(int slotIndex, bool skillsWithAlt)
        => GetLabel(slotIndex, skillsWithAlt);

    internal static string ItemLabel(int slotIndex, bool skillsWithAlt)
        => GetLabel(slotIndex, !skillsWithAlt);

    private static string GetLabel(int slotIndex, bool useAlt)
    {
        // Indices outside 0..7 get an empty label instead of throwing.
        if (slotIndex < 0 || slotIndex >= NumberLabels.Length) return string.Empty;
        return useAlt ? AltLabels[slotIndex] : NumberLabels[slotIndex];
    }
}
