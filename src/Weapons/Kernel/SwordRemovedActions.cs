using System;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Techniques.Rules;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>
    /// Single source of truth for actions the Sword system no longer offers. A slot that
    /// still holds such an action is moved onto its replacement, or cleared, so no slot
    /// keeps a key that nothing defines.
    /// </summary>
    internal static class SwordRemovedActions
    {
        /// <summary>Whether an action id has been retired and must not be presented.</summary>
        internal static bool IsRemoved(string id) => ActionRetirementRules.IsRemoved(id);

        /// <summary>The replacement of a retired action, or null.</summary>
        internal static string Replacement(string id) => ActionRetirementRules.Replacement(id);

        /// <summary>
        /// Migrates or clears every assigned slot whose action has been retired or excluded.
        /// Without a registry this is a no-op. Reads first so a sheet with nothing retired
        /// writes nothing.
        /// </summary>
        internal static void Purge()
        {
            // Bails out when no action registry or pack store is available, so calling this early
            // or without the foundation loaded changes nothing.
            if (!MTFoundationPlugin.TryGetActions(out var r) || r?.Packs == null) return;
            var packs = r.Packs;
            var loadouts = packs.GetLoadouts();
            for (var li = 0; li < loadouts.Count; li++)
            {
                var lo = loadouts[li].LoadoutId;
                var count = packs.GetPackCount(lo);
                for (var p = 0; p < count; p++)
                    for (var s = 0; s < 8; s++)
                    {
                        // Eight slots per pack are scanned; any slot index past seven is never
                        // visited.
                        var key = packs.GetSlotAssignment(lo, p, s);
                        if (string.IsNullOrEmpty(key)) continue;
                        // A replacement wins over clearing, so a retired action that has a
                        // successor moves the player's slot instead of emptying it.
                        var replacement = Replacement(key);
                        // Slots holding a live, non-excluded action are left untouched, so a sheet
                        // with nothing retired gets no writes.
                        if (replacement != null) packs.SetSlotAssignment(lo, p, s, replacement);
                        else if (IsRemoved(key) || SwordActionDescriptorFactory.Excluded(lo, key)) packs.ClearSlot(lo, p, s);
                    }
            }
        }
    }
}
